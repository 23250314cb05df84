/* Stand-in for the engine's Transform and RectTransform: the hierarchy, local and world position,
   rotation and scale, direction vectors, point and direction conversions and matrices. A
   RectTransform only holds its layout values. Written from the public engine API (not the
   engine's code). */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale of an object, and its place in the hierarchy.</summary>
    public partial class Transform : Component
    {
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;
        [NonSerialized] internal Transform parentRef;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        /// <summary>The cached local-to-world matrix, valid while worldDirty is false.</summary>
        [NonSerialized] private Matrix4x4 worldMatrix;
        /// <summary>Set when this or a parent moved; a dirty transform's descendants are all dirty too.</summary>
        [NonSerialized] private bool worldDirty = true;

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get => localPositionValue; set { localPositionValue = value; Changed(); } }
        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation { get => localRotationValue; set { localRotationValue = Quaternion.Normalize(value); Changed(); } }
        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale { get => localScaleValue; set { localScaleValue = value; Changed(); } }

        /// <summary>Position in the world.</summary>
        public Vector3 position
        {
            get
            {
                if ((object)parentRef == null) return localPositionValue;
                Matrix4x4 m = localToWorldMatrix;
                return new Vector3(m.m03, m.m13, m.m23);
            }
            set => localPosition = (object)parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }
        /// <summary>Rotation in the world.</summary>
        public Quaternion rotation
        {
            get => (object)parentRef == null ? localRotationValue : parentRef.rotation * localRotationValue;
            set => localRotation = (object)parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        /// <summary>World rotation as Euler angles in degrees.</summary>
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>Scale in the world (per axis, ignoring skew from rotated parents).</summary>
        public Vector3 lossyScale => (object)parentRef == null ? localScaleValue : Vector3.Scale(parentRef.lossyScale, localScaleValue);

        /// <summary>The blue axis in the world.</summary>
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        /// <summary>The red axis in the world.</summary>
        public Vector3 right => rotation * Vector3.right;
        /// <summary>The green axis in the world.</summary>
        public Vector3 up => rotation * Vector3.up;

        /// <summary>Sets world position and rotation together.</summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Local space to world space.</summary>
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        /// <summary>World space to local space.</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)parentRef == null ? position : parentRef.InverseTransformPoint(position);
            Vector3 q = Quaternion.Inverse(localRotationValue) * (p - localPositionValue);
            return new Vector3(Div(q.x, localScaleValue.x), Div(q.y, localScaleValue.y), Div(q.z, localScaleValue.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        /// <summary>Local space to world space, as a matrix.</summary>
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (worldDirty)
                {
                    Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                    worldMatrix = (object)parentRef == null ? local : parentRef.localToWorldMatrix * local;
                    worldDirty = false;
                }
                return worldMatrix;
            }
        }
        /// <summary>World space to local space, as a matrix.</summary>
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.InverseTRS(localPositionValue, localRotationValue, localScaleValue);
                return (object)parentRef == null ? local : local * parentRef.worldToLocalMatrix;
            }
        }

        /// <summary>The parent, or null for a root; setting keeps the world placement.</summary>
        public Transform parent { get => parentRef; set => SetParent(value, true); }
        /// <summary>The topmost ancestor (itself for a root).</summary>
        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.parentRef != null) t = t.parentRef;
                return t;
            }
        }
        /// <summary>Number of direct children.</summary>
        public int childCount => children.Count;
        /// <summary>The direct child at index.</summary>
        public Transform GetChild(int index) => children[index];
        /// <summary>Moves this to the start of its parent's children (drawn first, behind its siblings).</summary>
        public void SetAsFirstSibling()
        {
            if ((object)parentRef == null) return;
            parentRef.children.Remove(this);
            parentRef.children.Insert(0, this);
        }
        /// <summary>Whether this is parent or below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.parentRef)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }
        /// <summary>The descendant at a path of child names separated by '/', or null.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.children)
                {
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>Sets the parent, keeping the world placement.</summary>
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>Sets the parent; worldPositionStays keeps the world placement, otherwise the local values stay.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentRef)) return;
            if ((object)parent != null && parent.IsChildOf(this))
            {
                System.Console.Out.WriteLine($"[Error] Cannot make '{name}' a child of its own descendant '{parent.name}'.");
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentRef?.children.Remove(this);
            parentRef = parent;
            parent?.children.Add(this);
            Changed();
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = (object)parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            // Moving out from under an inactive parent wakes what never woke.
            if (!wasActive) EngineLoop.AwakeTree(gameObject);
        }

        /// <summary>Marks this and its descendants as moved.</summary>
        internal void Changed()
        {
            if (worldDirty) return;
            worldDirty = true;
            foreach (Transform child in children) child.Changed();
        }

        /// <summary>Puts replacement in this transform's place (when an object becomes a UI object).</summary>
        internal void ReplaceWith(Transform replacement)
        {
            replacement.localPositionValue = localPositionValue;
            replacement.localRotationValue = localRotationValue;
            replacement.localScaleValue = localScaleValue;
            replacement.owner = owner;
            replacement.awakened = awakened;
            replacement.parentRef = parentRef;
            if ((object)parentRef != null) parentRef.children[parentRef.children.IndexOf(this)] = replacement;
            replacement.children.AddRange(children);
            foreach (Transform child in children)
            {
                child.parentRef = replacement;
                child.Changed();
            }
            children.Clear();
            owner.components[0] = replacement;
            destroyed = true;
        }
    }

    /// <summary>A UI transform: layout values are held; nothing is laid out.</summary>
    public partial class RectTransform : Transform
    {
        /// <summary>Lower-left anchor, as a fraction of the parent's rectangle.</summary>
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Upper-right anchor, as a fraction of the parent's rectangle.</summary>
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Pivot, as a fraction of the own rectangle.</summary>
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>Size beyond the distance between the anchors.</summary>
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>Pivot position relative to the anchors.</summary>
        public Vector2 anchoredPosition { get; set; }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Scale(shift, Vector2.one - pivot);
            }
        }
        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Scale(shift, pivot);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }
}
