/*
 * Builds the ground marker for one loot drop. Create takes the color and label from the drop's
 * most valuable item, then builds a root object that holds a spinning orb, a vertical beam and a
 * point light. The orb is the first child, which Update relies on for spinning, and it carries the
 * only collider: a trigger used for clicking. Both materials are made for each drop and released
 * in OnDestroy.
 */
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>Ein Light-Orb einer Tötung auf dem Boden — aufsammeln per Berührung
    /// oder Linksklick. Die Farbe ist die Rarität des wertvollsten Stücks.</summary>
    public sealed class LootView : MonoBehaviour
    {
        public int DropId { get; private set; }
        public Color Color { get; private set; }
        public string Label { get; private set; }
        Material _orbMat, _beamMat;

        public static LootView Create(LootDrop drop)
        {
            // The highest Rarity.Budget wins; an empty Items list gives null, which selects the
            // fallback gold color and a gold-only label.
            var top = System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OrderByDescending(drop.Items, it => it.Rarity.Budget));
            Color color = top != null
                ? (Color)new Color32(top.Rarity.Color.R, top.Rarity.Color.G, top.Rarity.Color.B, 255)
                : new Color(1f, 0.82f, 0.3f);

            var go = new GameObject($"Loot_{drop.Id}");
            go.transform.position = UnitView.ToWorld(drop.Position) + Vector3.up * 0.05f;
            var view = go.AddComponent<LootView>();
            view.DropId = drop.Id;
            view.Color = color;
            // Example: a top item named Sword with 12 gold gives "Sword  +12 Gold"; no items and
            // 12 gold gives "12 Gold".
            view.Label = top != null
                ? top.Name + (drop.Gold > 0 ? $"  +{drop.Gold} Gold" : "")
                : $"{drop.Gold} Gold";

            // Bodenkugel
            var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = "Bag";
            orb.transform.SetParent(go.transform, false);
            orb.transform.localPosition = new Vector3(0f, 0.18f, 0f);
            orb.transform.localScale = new Vector3(0.32f, 0.28f, 0.32f);
            var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.SetColor("_BaseColor", color * 0.5f);
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", color * 1.5f);
            orb.GetComponent<Renderer>().sharedMaterial = view._orbMat = mat;
            var col = orb.GetComponent<SphereCollider>();
            col.isTrigger = true;
            // The radius is in local space and is scaled by the largest axis, 0.32, so the world
            // radius is about 0.51.
            col.radius = 1.6f;

            var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Removing the beam's collider leaves the orb trigger as the only hit target for
            // pointer rays.
            Object.Destroy(beam.GetComponent<Collider>());
            beam.name = "Beam";
            beam.transform.SetParent(go.transform, false);
            beam.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            beam.transform.localScale = new Vector3(0.06f, 1.5f, 0.06f);
            var beamMat = new Material(mat);
            beamMat.SetColor("_EmissionColor", color * 3f);
            beam.GetComponent<Renderer>().sharedMaterial = view._beamMat = beamMat;
            beam.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 3f;
            light.intensity = 1.5f;
            return view;
        }

        private void Update()
        {
            // Child 0 is the orb, parented first in Create; 90 degrees per second makes one full
            // turn every four seconds.
            transform.GetChild(0).Rotate(0f, 90f * Time.deltaTime, 0f, Space.Self);
        }

        // Die beiden Laufzeit-Materialien gehören nur diesem Beutel.
        private void OnDestroy()
        {
            Destroy(_orbMat);
            Destroy(_beamMat);
        }
    }
}
