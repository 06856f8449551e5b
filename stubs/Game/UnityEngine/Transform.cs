// Stand-in for the Unity engine: Transform, a parent/child hierarchy of local position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform is null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform is null ? v : parentTransform.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform is object) p = parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return Divide(v, localScale);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            if (parentTransform is object) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p is object) p.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            localScale = p is null ? scale : Divide(scale, p.lossyScale);
        }

        static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
    }
}
