// Stand-in for the engine's Animator, avatars and animation-job graphs: values are held; a graph runs its job on the bound transforms when evaluated.
using System.Collections.Generic;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        // The look-at goal and weight the animator would apply to the head and body.
        private Vector3 _lookAtPosition;
        private float _lookAtWeight;

        // The transform below the animator that the avatar names for the human bone.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string bone = null;
            foreach (HumanBone human in avatar.humanDescription.human)
                if (human.humanName != null && human.humanName.Replace(" ", "") == humanBoneId.ToString()) bone = human.boneName;
            if (bone == null) return null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == bone) return t;
            return null;
        }

        public void SetLookAtPosition(Vector3 lookAtPosition) => _lookAtPosition = lookAtPosition;

        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) => _lookAtWeight = weight;
    }

    // A rig description: a human avatar maps human bone names to the rig's transform names.
    public partial class Avatar : Object
    {
        public HumanDescription humanDescription { get; set; }
        public bool isHuman => humanDescription.human != null && humanDescription.human.Length > 0;
    }

    public partial struct HumanDescription
    {
        public HumanBone[] human;
    }

    public partial struct HumanBone
    {
        public string humanName { get; set; }
        public string boneName { get; set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
    }

    public enum HumanBodyBones { Hips = 0, LeftHand = 17, RightHand = 18, Head = 10 }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { GameTime = 1 }

    // A handle onto a graph that holds animation jobs; copies of the handle share the graph.
    public partial struct PlayableGraph
    {
        internal Graph G;

        internal sealed class Graph
        {
            public string Name;
            public bool Destroyed;
            public bool Playing;
            public DirectorUpdateMode UpdateMode = DirectorUpdateMode.GameTime;
            public readonly List<AnimationScriptPlayable.Job> Jobs = new List<AnimationScriptPlayable.Job>();
        }

        public static PlayableGraph Create(string name) => new PlayableGraph { G = new Graph { Name = name } };

        public bool IsValid() => G != null && !G.Destroyed;

        public void Destroy()
        {
            if (G != null) G.Destroyed = true;
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value) => G.UpdateMode = value;

        public void Play() => G.Playing = true;

        // Runs every job once over the pose of the transforms it is bound to.
        public void Evaluate(float deltaTime = 0f)
        {
            if (!IsValid()) return;
            foreach (AnimationScriptPlayable.Job job in G.Jobs)
            {
                var stream = new AnimationStream { deltaTime = deltaTime };
                job.Data.ProcessRootMotion(stream);
                job.Data.ProcessAnimation(stream);
            }
        }
    }
}

namespace UnityEngine.Animations
{
    public partial struct AnimationScriptPlayable
    {
        internal Job J;

        // The job is a struct kept boxed, so the graph and the handle see the same copy.
        internal sealed class Job
        {
            public IAnimationJob Data;
        }

        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0) where T : struct, IAnimationJob
        {
            var job = new Job { Data = jobData };
            graph.G.Jobs.Add(job);
            return new AnimationScriptPlayable { J = job };
        }

        public T GetJobData<T>() where T : struct, IAnimationJob => (T)J.Data;

        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob => J.Data = jobData;
    }

    public partial struct AnimationPlayableOutput
    {
        public Animator target { get; private set; }
        private AnimationStreamSource _sourceMode;
        internal AnimationScriptPlayable Source;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { target = target };

        public void SetSourcePlayable(AnimationScriptPlayable value) => Source = value;

        public void SetAnimationStreamSource(AnimationStreamSource streamSource) => _sourceMode = streamSource;
    }

    public partial struct AnimationStream
    {
        public float deltaTime { get; internal set; }
    }

    // Reads and writes the world rotation of the transform it was bound to.
    public partial struct TransformStreamHandle
    {
        internal Transform T;

        public bool IsValid(AnimationStream stream) => T != null;

        public Quaternion GetRotation(AnimationStream stream) => T.rotation;

        public void SetRotation(AnimationStream stream, Quaternion rotation) => T.rotation = rotation;
    }

    public static class AnimatorJobExtensions
    {
        public static TransformStreamHandle BindStreamTransform(this Animator animator, Transform transform) => new TransformStreamHandle { T = transform };
    }
}

namespace UnityEngine.Experimental.Animations
{
    public partial interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);
        void ProcessRootMotion(AnimationStream stream);
    }

    public enum AnimationStreamSource { PreviousInputs = 1 }
}
