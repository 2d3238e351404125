// Stand-in for the Unity engine's physics queries and animation (UnityEngine): ray casts against
// the stand-in's box colliders (axis-aligned, real ray/box math), and an animator with parameters,
// triggers and state behaviours that a trigger enters, updates for a few frames and exits.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The box ignores the transform's rotation and scale and stays axis-aligned in world
        /// space, where Unity's bounds enclose the rotated, scaled box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // A single ray cast does not report colliders it starts inside.
            List<RaycastHit> hits = Cast(ray.origin, ray.direction, maxDistance, layerMask, query).Where(h => h.distance > 0f).ToList();
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // Boxes that contain the origin are kept here as hits at distance 0. Unity's ray casts
            // skip colliders they start inside.
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, query);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0 ||
                    (collider.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                Bounds b = collider.bounds;
                float near = 0f, far = maxDistance;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = origin[axis], v = d[axis], min = b.min[axis], max = b.max[axis];
                    if (Math.Abs(v) < 1e-8f) { miss = o < min || o > max; continue; }
                    float t1 = (min - o) / v, t2 = (max - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (!miss) hits.Add(new RaycastHit { point = origin + d * near, distance = near, collider = collider });
            }
            return hits;
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        /// <summary>The trigger that enters this behaviour's state.</summary>
        public int enterTrigger;
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public sealed class Animator : Behaviour
    {
        private const int StateFrames = 3;
        private List<AnimatorControllerParameter> definitions = new List<AnimatorControllerParameter>();
        private Dictionary<int, float> values = new Dictionary<int, float>();
        private List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
        private StateMachineBehaviour current;
        private int currentFrames;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public AnimatorControllerParameter[] parameters => definitions.ToArray();

        /// <summary>What the game's animator controller asset defines.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type) =>
            definitions.Add(new AnimatorControllerParameter { name = name, type = type });
        public void AddBehaviour(StateMachineBehaviour behaviour) => behaviours.Add(behaviour);
        public T[] GetBehaviours<T>() where T : StateMachineBehaviour => behaviours.OfType<T>().ToArray();

        /// <summary>
        /// Reading or writing an id that no parameter defines works silently here and reads as 0,
        /// where Unity's Animator logs a warning that the parameter does not exist.
        /// </summary>
        private float Get(int hash) => values.TryGetValue(hash, out float value) ? value : 0f;
        public float GetFloat(int id) => Get(id);
        public int GetInteger(int id) => (int)Get(id);
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetInteger(int id, int value) => values[id] = value;
        public void SetBool(int id, bool value) => values[id] = value ? 1f : 0f;
        public void SetTrigger(int id) => values[id] = 1f;
        public void ResetTrigger(int id) => values[id] = 0f;

        /// <summary>
        /// One step of the state machine: a set trigger enters its state (and is consumed); the
        /// state updates for a few frames, then exits.
        /// </summary>
        internal void Tick()
        {
            if (!isActiveAndEnabled) return;
            var info = new AnimatorStateInfo();
            if (current == null)
            {
                current = behaviours.FirstOrDefault(b => GetBool(b.enterTrigger));
                if (current == null) return;
                ResetTrigger(current.enterTrigger);
                currentFrames = 0;
                current.OnStateEnter(this, info, 0);
            }
            else if (++currentFrames < StateFrames) current.OnStateUpdate(this, info, 0);
            else { StateMachineBehaviour done = current; current = null; done.OnStateExit(this, info, 0); }
        }

        internal override Component CloneComponent()
        {
            Animator copy = (Animator)base.CloneComponent();
            copy.definitions = new List<AnimatorControllerParameter>(definitions);
            copy.values = new Dictionary<int, float>(values);
            copy.behaviours = behaviours.Select(b => { var clone = (StateMachineBehaviour)Activator.CreateInstance(b.GetType()); clone.enterTrigger = b.enterTrigger; return clone; }).ToList();
            copy.current = null;
            return copy;
        }
    }
}
