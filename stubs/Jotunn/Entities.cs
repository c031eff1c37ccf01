// Stand-in for Jotunn's custom entities: a plug-in's translations and a custom building piece.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

/// <summary>A plug-in's translations, per language, pushed into the game's Localization.</summary>
public class CustomLocalization
{
    private readonly object _lock = new object();
    private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

    public bool Contains(string language, string key)
    {
        lock (_lock)
        {
            return _languages.TryGetValue(language, out var words) && words.ContainsKey(key);
        }
    }

    /// <summary>Adds or replaces one word; the game's table gets the words when the game's localisation is set up.</summary>
    public void AddTranslation(string language, string key, string value)
    {
        lock (_lock)
        {
            if (!_languages.TryGetValue(language, out var words))
            {
                words = new Dictionary<string, string>();
                _languages[language] = words;
            }
            words[key] = value;
        }
    }

    /// <summary>Adds every string of a flat JSON object ({"key": "text", ...}); throws on text that is not one.</summary>
    public void AddJsonFile(string language, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("A translation file must hold one JSON object.");
        }
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                AddTranslation(language, property.Name, property.Value.GetString());
            }
            else
            {
                Logger.LogWarning("Translation " + language + " / " + property.Name + " is not a string and was left out.");
            }
        }
    }

    public IEnumerable<string> GetLanguages()
    {
        lock (_lock)
        {
            return _languages.Keys.ToList();
        }
    }

    /// <summary>A copy of one language's words, or null when it has none.</summary>
    public IReadOnlyDictionary<string, string> GetTranslations(string language)
    {
        lock (_lock)
        {
            return _languages.TryGetValue(language, out var words) ? new Dictionary<string, string>(words) : null;
        }
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            _languages.Clear();
        }
    }

    // Puts English, then the selected language, into the game's table.
    internal void ApplyToGame(Localization game)
    {
        string selected = game.GetSelectedLanguage();
        foreach (string language in selected == "English" ? new[] { "English" } : new[] { "English", selected })
        {
            var words = GetTranslations(language);
            if (words == null)
            {
                continue;
            }
            foreach (KeyValuePair<string, string> word in words)
            {
                game.AddWord(word.Key, word.Value);
            }
        }
    }
}

/// <summary>A building piece made from a prefab and a PieceConfig; PieceManager applies it once the game's prefabs exist.</summary>
public class CustomPiece
{
    public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
    {
        PiecePrefab = prefab;
        Config = config ?? new PieceConfig();
        Piece = prefab != null ? prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>() : null;
        if (Piece != null)
        {
            if (!string.IsNullOrEmpty(Config.Name))
            {
                Piece.m_name = Config.Name;
            }
            if (!string.IsNullOrEmpty(Config.Description))
            {
                Piece.m_description = Config.Description;
            }
        }
    }

    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    internal PieceConfig Config { get; }

    // Resolves the cost and station against the game's items and prefabs, and puts the prefab in its piece table and in ZNetScene.
    internal void Apply()
    {
        if (PiecePrefab == null || Piece == null)
        {
            return;
        }
        var resources = new List<Piece.Requirement>();
        foreach (RequirementConfig requirement in Config.Requirements ?? new RequirementConfig[0])
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(requirement.Item) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Logger.LogWarning("Item " + requirement.Item + " of piece " + PiecePrefab.name + " was not found.");
                continue;
            }
            resources.Add(new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = requirement.Amount,
                m_amountPerLevel = requirement.AmountPerLevel,
                m_recover = requirement.Recover
            });
        }
        Piece.m_resources = resources.ToArray();

        Piece.m_craftingStation = null;
        if (!string.IsNullOrEmpty(Config.CraftingStation))
        {
            GameObject station = PrefabManager.Instance.GetPrefab(Config.CraftingStation);
            Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            if (Piece.m_craftingStation == null)
            {
                Logger.LogWarning("Crafting station " + Config.CraftingStation + " of piece " + PiecePrefab.name + " was not found.");
            }
        }

        PieceTable table = World.PieceTable(Config.PieceTable);
        if (table == null)
        {
            Logger.LogWarning("Piece table " + Config.PieceTable + " of piece " + PiecePrefab.name + " was not found.");
        }
        else if (!table.m_pieces.Contains(PiecePrefab))
        {
            table.m_pieces.Add(PiecePrefab);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddPrefab(PiecePrefab);
        }
    }
}
