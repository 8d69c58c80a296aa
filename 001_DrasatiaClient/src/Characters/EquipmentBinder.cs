/*
 * Attaches parts to an animated figure. EquipmentBinder builds a name-to-bone table of the figure
 * and creates a new skinned renderer whose bones are looked up by name in that table, so a mesh
 * rigged to its own skeleton deforms with the figure's bones. WeaponMount derives a frame from
 * humanoid hand, finger, thumb and forearm bones, places an attach object there and parents it to
 * the hand or forearm so it follows the animation. IdleLoopPlayer plays one clip on its Animator
 * through a PlayableGraph that lives from OnEnable to OnDisable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasatia.Client.Characters
{
    /// <summary>
    /// Hängt eine Ausrüstung (Mesh mit eigenem Ruhe-Skelett) an eine
    /// Figur: neues Objekt je Teil, dessen Bones je per Namen auf die
    /// Bones der Figur abgebildet werden.
    /// </summary>
    public static class EquipmentBinder
    {
        /// <summary>Knochenname → Knoten der Figur (erster Treffer gewinnt).</summary>
        public static Dictionary<string, Transform> BoneMap(Transform root)
        {
            // Ordinal keys make bone names case-sensitive; inactive transforms are included, and
            // because the search yields the root before its children, the first name seen wins for
            // duplicates.
            var map = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (!map.ContainsKey(t.name))
                    map[t.name] = t;
            return map;
        }

        public static SkinnedMeshRenderer Bind(SkinnedMeshRenderer source, Transform figureRoot,
            Dictionary<string, Transform> boneMap = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Passing a prebuilt map, as BuildFigure does, avoids rebuilding it for each part.
            if (boneMap == null) boneMap = BoneMap(figureRoot);

            // The new object sits under the figure root until a caller reparents it; mesh and
            // materials reference the source's shared assets.
            var go = new GameObject(source.name);
            go.transform.SetParent(figureRoot, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = source.sharedMesh;
            smr.sharedMaterials = source.sharedMaterials;

            var srcBones = source.bones;
            var bones = new Transform[srcBones.Length];
            // Every source bone, null entries included, must resolve by name or
            // InvalidOperationException is thrown; index order is kept so the mesh's bone weights
            // still point at matching bones.
            for (var i = 0; i < bones.Length; i++)
            {
                var boneName = srcBones[i] != null ? srcBones[i].name : null;
                if (boneName == null || !boneMap.TryGetValue(boneName, out bones[i]))
                    throw new InvalidOperationException(
                        $"Ausrüstung {source.name}: Knochen \"{boneName}\" fehlt in der Figur");
            }
            smr.bones = bones;
            var rootName = source.rootBone != null ? source.rootBone.name : null;
            // The root bone is matched by name too, falling back to the first mapped bone.
            smr.rootBone = rootName != null && boneMap.TryGetValue(rootName, out var rootBone)
                ? rootBone : bones[0];
            // Culling relies on the source's local bounds because updateWhenOffscreen is off.
            smr.localBounds = source.localBounds;
            smr.updateWhenOffscreen = false;
            return smr;
        }
    }

    /// <summary>
    /// Waffe/Schild als Figurenteil: Empty unter dem Hand- bzw.
    /// Unterarmknoten, das Modell darin ausgerichtet; die Waffe wandert
    /// mit der Hand durch jede Animation.
    /// </summary>
    public static class WeaponMount
    {
        /// <summary>Haltung einer Waffe in der Hand.</summary>
        public enum Kind { Held, Pole, Shield }

        /// <summary>Waffe (weaponId) → Haltung.</summary>
        public static Kind KindOf(string weaponId) => weaponId switch
        {
            "shield" => Kind.Shield,
            "staff" or "scythe" or "bow" => Kind.Pole,
            _ => Kind.Held,
        };

        /// <summary>Hängt die Waffe, mit scale skaliert, an die Hand;
        /// gibt das Attach-Empty zurück.</summary>
        public static Transform Attach(Animator animator, GameObject weaponModel,
            bool rightHand, Kind kind, float scale = 1f)
        {
            // All four bones must exist in the humanoid avatar; the shield branch also reads the
            // hips.
            var hand = animator.GetBoneTransform(rightHand ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            var middle = animator.GetBoneTransform(rightHand ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
            var thumb = animator.GetBoneTransform(rightHand ? HumanBodyBones.RightThumbProximal : HumanBodyBones.LeftThumbProximal);
            var lowerArm = animator.GetBoneTransform(rightHand ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
            if (hand == null || middle == null || thumb == null || lowerArm == null)
                throw new InvalidOperationException("Handknochen fehlen im Humanoid-Avatar");

            // axis points from the wrist to the middle finger root; up is the thumb direction with
            // its component along that axis removed.
            var toMiddle = middle.position - hand.position;
            var axis = toMiddle.normalized;
            var up = Vector3.ProjectOnPlane(thumb.position - hand.position, axis).normalized;

            // The attach object starts at the origin with the model as child; its scale sizes the
            // model.
            var a = new GameObject(weaponModel.name);
            UnityEngine.Object.Instantiate(weaponModel, a.transform, false).name = weaponModel.name + "_model";
            a.transform.localScale = Vector3.one * scale;

            Transform mountBone;
            if (kind == Kind.Shield)
            {
                // Der Schild sitzt außen am Unterarm, von der Hüfte weg gedreht.
                var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                // Shield: outward is the horizontal direction from hips to hand, down points from
                // hand toward elbow, made perpendicular to outward. The shield sits 60% of the way
                // from elbow to hand, pushed 0.06 × scale outward, facing inward.
                var outward = Vector3.ProjectOnPlane(hand.position - hips.position, Vector3.up).normalized;
                var down = Vector3.ProjectOnPlane(
                    -(hand.position - lowerArm.position).normalized, outward).normalized;
                a.transform.SetPositionAndRotation(
                    Vector3.Lerp(lowerArm.position, hand.position, 0.6f) + outward * 0.06f * scale,
                    Quaternion.LookRotation(-outward, down));
                mountBone = lowerArm;
            }
            else
            {
                // Held and pole weapons sit 55% of the way from the wrist to the middle finger
                // root.
                var target = hand.position + toMiddle * 0.55f; // Griff in der Hand
                // Stangenwaffen stehen aufrecht; sonst richtet der Daumen die Waffe aus.
                if (kind == Kind.Pole)
                {
                    // When the hand axis is nearly vertical, the projected world up is almost zero
                    // (squared length at most 1e-4) and the thumb direction is kept.
                    var upright = Vector3.ProjectOnPlane(Vector3.up, axis);
                    if (upright.sqrMagnitude > 1e-4f) up = upright.normalized;
                }
                // Forward is the negated hand axis with its up component removed, so the model's
                // forward points from the fingers back toward the wrist.
                var rollAxis = Vector3.ProjectOnPlane(axis, up).normalized;
                a.transform.SetPositionAndRotation(target, Quaternion.LookRotation(-rollAxis, up));
                mountBone = hand;
            }
            // Keeping the world pose while parenting fixes the computed offset relative to the
            // bone from then on.
            a.transform.SetParent(mountBone, true);
            return a.transform;
        }
    }

    /// <summary>
    /// With no clip assigned, enabling the component does nothing.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class IdleLoopPlayer : MonoBehaviour
    {
        public AnimationClip clip;
        private UnityEngine.Playables.PlayableGraph _graph;

        private void OnEnable()
        {
            if (clip == null) return;
            var animator = GetComponent<Animator>();
            animator.applyRootMotion = false;
            // The graph is named after the object and runs on game time, so it follows
            // Time.timeScale.
            _graph = UnityEngine.Playables.PlayableGraph.Create(name + "_idle");
            _graph.SetTimeUpdateMode(UnityEngine.Playables.DirectorUpdateMode.GameTime);
            var output = UnityEngine.Animations.AnimationPlayableOutput.Create(
                _graph, "idle", animator);
            var play = UnityEngine.Animations.AnimationClipPlayable.Create(_graph, clip);
            play.SetApplyFootIK(true); // am Boden stehen
            output.SetSourcePlayable(play);
            _graph.Play();
        }

        private void OnDisable()
        {
            // The validity check covers the case where OnEnable returned early and no graph was
            // created.
            if (_graph.IsValid()) _graph.Destroy();
        }
    }
}
