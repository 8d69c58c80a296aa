/*
 * Holds the choices for a character that is not yet created (race, class, gender, name and
 * appearance) and raises Changed after each setter, so a screen can redraw. Race and class stay
 * consistent: a new race falls back to its first allowed class when the current one is not
 * allowed, while a disallowed class choice is refused. Create checks the name and turns the draft
 * into a CharacterSheet.
 */
using System;
using System.Linq;
using Drasatia.Sim.Combat;

namespace Drasatia.Sim
{
    /// <summary>Gewählte, noch nicht erstellte Figur.</summary>
    public sealed class CharacterDraft
    {
        private readonly ContentDb _db;
        public event Action Changed;

        public string RaceId { get; private set; }
        public string ClassId { get; private set; }
        public Gender Gender { get; private set; }
        public string Name { get; private set; } = "";

        /// <summary>Neuanfang: der normale Mensch.</summary>
        public Appearance Appearance { get; private set; } = Appearance.Default;

        public const int NameMin = 3;
        public const int NameMax = 24;

        public CharacterDraft(ContentDb db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            // Starts with the first race in the db and the first class that race allows.
            RaceId = db.Races[0].Id;
            ClassId = FirstAllowedClass(RaceId);
        }

        public RaceDef Race => _db.Race(RaceId);
        public ClassDef Class => _db.Class(ClassId);

        public bool IsClassAllowed(string classId) => Race.Allows(classId);

        public void SetRace(string raceId)
        {
            // The same lookup check as in TrySetClass, done before RaceId is assigned.
            _db.Race(raceId);
            RaceId = raceId;
            // The current class is kept when the new race allows it; otherwise the first allowed
            // class in db order replaces it.
            if (!Race.Allows(ClassId))
            {
                ClassId = FirstAllowedClass(raceId);
            }
            Changed?.Invoke();
        }

        /// <summary>Eine vom Volk nicht erlaubte Klasse wird ignoriert, nicht stillschweigend ersetzt.</summary>
        public bool TrySetClass(string classId)
        {
            _db.Class(classId);      // wirft bei fremder ID
            if (!Race.Allows(classId))
            {
                return false;
            }
            ClassId = classId;
            Changed?.Invoke();
            return true;
        }

        public void SetGender(Gender g) { Gender = g; Changed?.Invoke(); }

        /// <summary>Setzt die mitgelieferte Erscheinung der gewählten Vorlage ein.
        /// Ungültige Indizes bleiben draußen.</summary>
        public bool ApplyPreset(int index)
        {
            // The presets depend on the current gender, so an index that works for one gender may
            // be refused for the other.
            var presets = Race.PresetsFor(Gender);
            if (index < 0 || index >= presets.Count)
            {
                return false;
            }
            Appearance = presets[index].Look;
            Changed?.Invoke();
            return true;
        }

        /// <summary>Würfelt jede Achse einzeln — mit dem übergebenen, gesäten Würfel.</summary>
        public void RandomAppearance(IRandom rng)
        {
            // Scales rng.Next() by n and truncates; Min caps the result at n − 1, so with n = 5
            // both 0.99 and 1.0 give 4.
            int Pick(int n) => Math.Min(n - 1, (int)(rng.Next() * n));
            // Height is interpolated between MinHeight and MaxHeight, and the Appearance
            // constructor clamps it again.
            Appearance = new Appearance(
                Appearance.MinHeight + (Appearance.MaxHeight - Appearance.MinHeight) * rng.Next(),
                Pick(Appearance.SkinTones),
                Pick(Appearance.HairStyles),
                Pick(Appearance.HairTones),
                Pick(Appearance.Beards));
            Changed?.Invoke();
        }

        public void SetAppearance(Appearance a) { Appearance = a; Changed?.Invoke(); }
        /// <summary>
        /// Null is stored as an empty string, which ValidateName then rejects.
        /// </summary>
        public void SetName(string name) { Name = name ?? ""; Changed?.Invoke(); }

        /// <summary>Alle Völker, die diese Klasse erlauben.</summary>
        public System.Collections.Generic.IEnumerable<RaceDef> RacesAllowing(string classId) =>
            _db.Races.Where(r => r.Allows(classId));

        /// <summary>Null bei gültigem Namen, sonst der Grund. Teil der Eingabe, nicht der Logik.</summary>
        public static string ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Bitte einen Namen eingeben.";
            // Leading or trailing spaces are refused rather than trimmed.
            if (name != name.Trim()) return "Der Name darf nicht mit Leerzeichen beginnen oder enden.";
            if (name.Length < NameMin || name.Length > NameMax)
                return $"Der Name muss {NameMin} bis {NameMax} Zeichen lang sein.";
            if (!char.IsLetter(name[0])) return "Der Name muss mit einem Buchstaben beginnen.";
            char last = ' ';
            foreach (char c in name)
            {
                if (!char.IsLetter(c) && c != ' ' && c != '\'' && c != '-')
                {
                    return "Erlaubt sind nur Buchstaben, Leerzeichen, Bindestrich und Apostroph.";
                }

                // Two non-letters in a row fail this check, as in "Ann--a" or "O' Neil"; the first
                // character has already passed the letter check, so last starting as a space does
                // no harm.
                if (!char.IsLetter(c) && !char.IsLetter(last)) return "Sonderzeichen dürfen nicht aufeinander folgen.";
                last = c;
            }
            return null;
        }

        /// <summary>
        /// Create itself checks only the name and leaves the race–class check to the CharacterSheet
        /// constructor, which throws instead of returning false.
        /// </summary>
        public bool CanCreate => ValidateName(Name) == null && Race.Allows(ClassId);

        public CharacterSheet Create()
        {
            string problem = ValidateName(Name);
            if (problem != null) throw new InvalidOperationException(problem);
            return new CharacterSheet(Name, Race, Class, Gender);
        }

        private string FirstAllowedClass(string raceId)
        {
            var race = _db.Race(raceId);
            foreach (var c in _db.Classes)
            {
                if (race.Allows(c.Id)) return c.Id;
            }
            // Reached only when the race allows none of the db's classes.
            throw new InvalidOperationException($"Volk {raceId} erlaubt keine Klasse");
        }
    }
}
