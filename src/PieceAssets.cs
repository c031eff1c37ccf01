/*
 * Builds shared EffectList objects from the game's sound prefabs, looked up by name in the Jotunn
 * prefab cache. Init fills the static fields once, and vehicle prefabs then copy them onto their
 * Piece and WearNTear components.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace YabbaDabbaDoo
{
    internal static class PieceAssets
    {
        public static EffectList chestOpen;
        public static EffectList chestClose;
        public static EffectList buildWood;
        public static EffectList breakWood;
        public static EffectList hitWood;

        private static bool s_built;

        public static void Init()
        {
            // s_built is set even when some prefabs were missing, so a later call does not look
            // them up again.
            if (s_built)
                return;
            chestOpen = Effects("sfx_chest_open");
            chestClose = Effects("sfx_chest_close");
            buildWood = Effects("sfx_build_hammer_wood");
            breakWood = Effects("sfx_wood_break");
            hitWood = Effects("sfx_wood_hit");
            s_built = true;
        }

        public static EffectList Effects(params string[] prefabNames)
        {
            // Names that are not in the cache are logged and skipped. Effects therefore never
            // returns null: with no names found, it returns an EffectList with an empty array.
            List<EffectList.EffectData> result = new List<EffectList.EffectData>();
            foreach (string name in prefabNames)
            {
                GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab == null)
                {
                    Logger.LogWarning("[YabbaDabbaDoo] Effect " + name + " not found.");
                    continue;
                }
                result.Add(new EffectList.EffectData { m_prefab = prefab });
            }
            return new EffectList { m_effectPrefabs = result.ToArray() };
        }
    }
}
