// Stand-in for the Unity engine (UnityEngine): animation - clips, animator controllers and their
// overrides, and the Animator, which keeps what it is told instead of animating anything.
// Plain code so the plugin can run without Unity.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        // Set by the world, which gives each placeholder clip the length a real one would have.
        public float length;
    }

    public class RuntimeAnimatorController : Object
    {
        private readonly AnimationClip[] _clips;

        public RuntimeAnimatorController(params AnimationClip[] clips)
        {
            _clips = clips;
        }

        public virtual AnimationClip[] animationClips => _clips;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly RuntimeAnimatorController _controller;
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            _controller = controller;
        }

        // The clip that plays in place of the original; with no override (or a null one) the
        // original itself.
        public AnimationClip this[AnimationClip original]
        {
            get { return _overrides.TryGetValue(original, out AnimationClip clip) && (object)clip != null ? clip : original; }
            set { _overrides[original] = value; }
        }

        public override AnimationClip[] animationClips => _controller.animationClips.Select(c => this[c]).ToArray();
    }

    public enum AnimatorControllerParameterType
    {
        Float,
        Bool,
        Trigger
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate
    }

    public enum HumanBodyBones
    {
        Hips,
        Spine,
        Chest,
        Neck,
        Head,
        LeftHand,
        RightHand
    }

    public class Animator : Behaviour
    {
        // Parameter values as last set; triggers are kept as true.
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed = 1f;

        public bool applyRootMotion;

        public AnimatorCullingMode cullingMode;

        public bool fireEvents;

        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        public bool isHuman { get; set; }

        public void SetTrigger(string name)
        {
            _values[name] = true;
        }

        public void SetBool(string name, bool value)
        {
            _values[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            _values[name] = value;
        }

        // A humanoid rig's bone is the descendant named after it, e.g. "Head".
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            return isHuman ? FindDescendant(transform, humanBoneId.ToString()) : null;
        }

        // A copy keeps the controller and the parameters but starts with values of its own.
        internal override void ResetCopy()
        {
            _values = new Dictionary<string, object>();
        }

        private static Transform FindDescendant(Transform t, string boneName)
        {
            foreach (Transform child in t.children)
            {
                if (child.name == boneName) return child;
                Transform deeper = FindDescendant(child, boneName);
                if (deeper != null) return deeper;
            }
            return null;
        }
    }
}
