// Stand-in for the game's blueprints (its data objects), the blueprint library and localization,
// written from the mod's calls. The private fields the mod sets by reflection sit on the same types.
using System.Collections.Generic;
using System.Linq;
using Kingmaker.Blueprints.Classes;
using Kingmaker.Localization;
using Kingmaker.ResourceLinks;
using UnityEngine;

namespace Kingmaker.Blueprints
{
    public class BlueprintScriptableObject : ScriptableObject
    {
        private string m_AssetGuid;

        public string AssetGuid => m_AssetGuid;
        public BlueprintComponent[] ComponentsArray = new BlueprintComponent[0];

        public T GetComponent<T>() where T : class => GetComponents<T>().FirstOrDefault();

        public IEnumerable<T> GetComponents<T>() where T : class => ComponentsArray.OfType<T>();

        /// <summary>Host side: a blueprint as the game's data would load it.</summary>
        public static T Create<T>(string name, string assetGuid, params BlueprintComponent[] components) where T : BlueprintScriptableObject, new()
        {
            return new T { name = name, m_AssetGuid = assetGuid, ComponentsArray = components };
        }
    }

    public class BlueprintComponent : ScriptableObject
    {
    }

    public class BlueprintUnit : BlueprintScriptableObject
    {
    }

    public class BlueprintFaction : BlueprintScriptableObject
    {
    }

    public class LibraryScriptableObject : ScriptableObject
    {
        private readonly List<BlueprintScriptableObject> m_AllBlueprints = new List<BlueprintScriptableObject>();

        public Dictionary<string, BlueprintScriptableObject> BlueprintsByAssetId = new Dictionary<string, BlueprintScriptableObject>();

        public List<BlueprintScriptableObject> GetAllBlueprints() => m_AllBlueprints;

        /// <summary>Host side: adds a blueprint to the library.</summary>
        public void Add(BlueprintScriptableObject blueprint)
        {
            m_AllBlueprints.Add(blueprint);
            BlueprintsByAssetId[blueprint.AssetGuid] = blueprint;
        }
    }

    public static class ResourcesLibrary
    {
        public static LibraryScriptableObject LibraryObject { get; set; }

        public static T TryGetBlueprint<T>(string assetId) where T : BlueprintScriptableObject
        {
            return LibraryObject.BlueprintsByAssetId.TryGetValue(assetId, out BlueprintScriptableObject blueprint) ? blueprint as T : null;
        }
    }
}

namespace Kingmaker.Cheats
{
    public static class Utilities
    {
        public static T GetBlueprintByGuid<T>(string assetId) where T : Blueprints.BlueprintScriptableObject
        {
            return Blueprints.ResourcesLibrary.TryGetBlueprint<T>(assetId);
        }
    }
}

namespace Kingmaker.Blueprints.Facts
{
    public class BlueprintUnitFact : BlueprintScriptableObject
    {
        private LocalizedString m_DisplayName;
        private LocalizedString m_Description;
        private Sprite m_Icon;

        public string Name => m_DisplayName?.ToString() ?? name;
        public string Description => m_Description?.ToString();
        public Sprite Icon => m_Icon;
    }
}

namespace Kingmaker.Blueprints.Classes
{
    public class BlueprintCharacterClass : BlueprintScriptableObject
    {
    }

    public class AddClassLevels : BlueprintComponent
    {
        public BlueprintCharacterClass CharacterClass;
    }
}

namespace Kingmaker.Blueprints.Classes.Spells
{
    public class BlueprintSpellList : BlueprintScriptableObject
    {
    }

    public class SpellListComponent : BlueprintComponent
    {
        public int SpellLevel;
    }

    public class PretendSpellLevel : BlueprintComponent
    {
        public int SpellLevel;
    }
}

namespace Kingmaker.UnitLogic.Buffs.Blueprints
{
    public class BlueprintBuff : Kingmaker.Blueprints.Facts.BlueprintUnitFact
    {
        public PrefabLink FxOnStart;
        public PrefabLink FxOnRemove;
    }
}

namespace Kingmaker.UnitLogic.Abilities.Blueprints
{
    public class BlueprintAbility : Kingmaker.Blueprints.Facts.BlueprintUnitFact
    {
    }
}

namespace Kingmaker.ResourceLinks
{
    public class PrefabLink
    {
        public string AssetId;
    }
}

namespace Kingmaker.Localization
{
    public class LocalizationPack
    {
        public Dictionary<string, string> Strings = new Dictionary<string, string>();
    }

    public static class LocalizationManager
    {
        public static LocalizationPack CurrentPack { get; set; }
    }

    public class LocalizedString
    {
        private string m_Key;

        public override string ToString() => LocalizationManager.CurrentPack.Strings.GetValueOrDefault(m_Key, m_Key);
    }
}
