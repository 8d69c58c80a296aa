using System.Collections.Generic;
using UnityEngine;
using Drasatia.Sim;

namespace Drasatia.Client.Characters
{
    /// <summary>
    /// Everything the art pipeline produced, grouped by what it is - a shipped
    /// Synty body, a Synty weapon or creature model, an imported animation clip.
    /// </summary>
    [CreateAssetMenu(menuName = "DRASATIA/Character Art Catalog", fileName = "CharacterArtCatalog")]
    public sealed class CharacterArtCatalog : ScriptableObject
    {
        /// <summary>
        /// Serializable so the inspector can edit the lists of entries in the asset.
        /// </summary>
        [System.Serializable]
        public sealed class Figure
        {
            public string race;
            public Gender gender;
            public GameObject body;
            public GameObject equipment;
        }
        /// <summary>One weapon model - a Synty mesh, rigid by construction.</summary>
        [System.Serializable] public sealed class Weapon { public string id; public GameObject model; }

        /// <summary>One creature model - a Synty asset, rigid by construction.</summary>
        [System.Serializable] public sealed class Creature { public string id; public GameObject model; }

        /// <summary>Every master body and equipment set.</summary>
        public List<Figure> figures = new List<Figure>();

        /// <summary>Every weapon model, keyed by the catalog id the weapons index carries.</summary>
        public List<Weapon> weapons = new List<Weapon>();

        /// <summary>Every shipped creature prefab, keyed by catalog id.</summary>
        public List<Creature> creatures = new List<Creature>();

        /// <summary>Every imported animation clip.</summary>
        public List<AnimationClip> clips = new List<AnimationClip>();

        public AnimationClip mountPose;

        /// <summary>Exact race + gender match, or null.</summary>
        public Figure FindFigure(string race, Gender gender) =>
            figures.Find(f => f.race == race && f.gender == gender);

        /// <summary>The weapon model for a catalog id, or null.</summary>
        public GameObject FindWeapon(string id) =>
            weapons.Find(w => w.id == id)?.model;

        /// <summary>The creature model for a catalog id, or null.</summary>
        public GameObject FindCreature(string id) =>
            creatures.Find(c => c.id == id)?.model;

        /// <summary>Case-insensitive lookup - exact-name Unity lookups silently miss.</summary>
        public AnimationClip FindClip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Null entries in the list are skipped, and the first case-insensitive name match
            // wins.
            return clips.Find(c => c != null
                && string.Equals(c.name, name, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
