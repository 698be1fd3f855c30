/*
 * Stand-in for UnityEngine.Transform's placement: local position, rotation and scale kept as
 * values, with world values worked out through the parent chain.
 */
namespace UnityEngine
{
    public partial class Transform
    {
        private Vector3 localPosition_;
        private Quaternion localRotation_ = Quaternion.identity;
        private Vector3 localScale_ = Vector3.one;

        public Vector3 localPosition { get => localPosition_; set => localPosition_ = value; }
        public Quaternion localRotation { get => localRotation_; set => localRotation_ = value; }
        public Vector3 localScale { get => localScale_; set => localScale_ = value; }
        public Vector3 localEulerAngles { get => localRotation_.eulerAngles; set => localRotation_ = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition_, localRotation_, localScale_);
                return parent_ == null ? local : parent_.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get => parent_ == null ? localPosition_ : parent_.TransformPoint(localPosition_);
            set => localPosition_ = parent_ == null ? value : parent_.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent_ == null ? localRotation_ : parent_.rotation * localRotation_;
            set => localRotation_ = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the parents' scales axis by axis and leaves rotation out; Unity works
        /// lossyScale out of the world matrix, so under a rotated, unevenly scaled parent the two
        /// can differ.
        /// </summary>
        public Vector3 lossyScale => parent_ == null ? localScale_ : Vector3.Scale(parent_.lossyScale, localScale_);

        public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            // Undo this transform and then each parent's, from the root down.
            var local = parent_ == null ? position : parent_.InverseTransformPoint(position);
            var unrotated = Quaternion.Inverse(localRotation_) * (local - localPosition_);
            return new Vector3(Div(unrotated.x, localScale_.x), Div(unrotated.y, localScale_.y), Div(unrotated.z, localScale_.z));
        }
        private static float Div(float value, float scale) { return scale == 0f ? 0f : value / scale; }

        public bool IsChildOf(Transform parent)
        {
            for (var node = this; node != null; node = node.parent_) if (node == parent) return true;
            return false;
        }
    }
}
