// Stand-in for Unity: Transform (a real hierarchy with local/world position, rotation and scale) and
// RectTransform (anchors, pivot, size, offsets and the resulting rect).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform par;
        internal List<Transform> kids = new List<Transform>();
        internal override void ResetCopy() { par = null; kids = new List<Transform>(); }

        public Transform parent => par;
        internal Transform Root { get { var t = this; while (t.par != null) t = t.par; return t; } }
        public int childCount => kids.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list, where Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int i) => kids[i];

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.Normalized(); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => par == null ? lp : par.ToWorld(lp); set => lp = par == null ? value : par.ToLocal(value); }
        public Quaternion rotation
        {
            get => par == null ? lr : (par.rotation * lr).Normalized();
            set => lr = par == null ? value.Normalized() : (par.rotation.Inverse() * value).Normalized();
        }
        internal Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        internal Vector3 up => rotation * Vector3.up;

        // A point in this transform's local space, in world space, and back.
        internal Vector3 ToWorld(Vector3 p) { var w = lr * Vector3.Scale(ls, p) + lp; return par == null ? w : par.ToWorld(w); }
        internal Vector3 ToLocal(Vector3 w)
        {
            if (par != null) w = par.ToLocal(w);
            var l = lr.Inverse() * (w - lp);
            return new Vector3(Div(l.x, ls.x), Div(l.y, ls.y), Div(l.z, ls.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(float x, float y, float z, Space s = Space.Self)
        {
            var e = Quaternion.Euler(x, y, z);
            if (s == Space.Self) localRotation = lr * e; else rotation = e * rotation;
        }

        public bool IsChildOf(Transform t) { for (var x = this; x != null; x = x.par) if (x == t) return true; return false; }
        /// <summary>
        /// Both sibling calls do nothing for a root transform, whereas Unity would reorder it among
        /// the scene's root objects.
        /// </summary>
        public void SetAsFirstSibling() { if (par == null) return; par.kids.Remove(this); par.kids.Insert(0, this); }
        public void SetAsLastSibling() { if (par == null) return; par.kids.Remove(this); par.kids.Add(this); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, par) || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; var wr = rotation;
            if (par != null) { var root = Root.gameObject; gameObject.home = root.home; gameObject.kept = root.kept; }
            par?.kids.Remove(this);
            par = p;
            p?.kids.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var s = p == null ? Vector3.one : p.lossyScale;
                ls = new Vector3(Div(ws.x, s.x), Div(ws.y, s.y), Div(ws.z, s.z));
            }
            Engine.Refresh(gameObject);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta = new Vector2(sizeDelta.x - d.x, sizeDelta.y - d.y);
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * (1f - pivot.x), anchoredPosition.y + d.y * (1f - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta = new Vector2(sizeDelta.x + d.x, sizeDelta.y + d.y);
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * pivot.x, anchoredPosition.y + d.y * pivot.y);
            }
        }

        // Size from the parent's rect and the anchors; a RectTransform without one (a canvas) spans the screen.
        public Rect rect
        {
            get
            {
                if (!(parent is RectTransform p)) return new Rect(-pivot.x * Screen.width, -pivot.y * Screen.height, Screen.width, Screen.height);
                var ps = p.rect.size;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }
}
