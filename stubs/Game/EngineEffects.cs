// Stand-in for Unity's post-processing stack (UnityEngine.Rendering.PostProcessing) and UI input
// field (UnityEngine.UI): settings objects that keep their values; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessResources : ScriptableObject { }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }
        private PostProcessResources m_Resources;
        public LayerMask volumeLayer;
        public Transform volumeTrigger;
        public Antialiasing antialiasingMode;
        public bool stopNaNPropagation = true;
        public bool finalBlitToCameraTarget;
        public void Init(PostProcessResources resources) { m_Resources = resources; }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        public PostProcessProfile sharedProfile;
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        /// <summary>
        /// Adding a second effect of a type already in the profile just appends another one here,
        /// where the post-processing package throws.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings, new()
        {
            T effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
        public void Override(T x) { overrideState = true; value = x; }
    }

    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
    public sealed class Vector4Parameter : ParameterOverride<Vector4> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter();
    }

    public sealed class MotionBlur : PostProcessEffectSettings { }
    public sealed class DepthOfField : PostProcessEffectSettings { }
    public sealed class Vignette : PostProcessEffectSettings { }
    public sealed class AmbientOcclusion : PostProcessEffectSettings { }
    public sealed class ScreenSpaceReflections : PostProcessEffectSettings { }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter saturation = new FloatParameter(), contrast = new FloatParameter();
        public ColorParameter colorFilter = new ColorParameter();
        public Vector4Parameter gamma = new Vector4Parameter();
    }
}

namespace UnityEngine.UI
{
    public sealed class InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
        public bool isFocused { get; private set; }
        /// <summary>
        /// Focus is only a flag here, set at once and never cleared, with no event system involved
        /// as there is in Unity UI.
        /// </summary>
        public void Select() { isFocused = true; }
        public void ActivateInputField() { isFocused = true; }
    }
}
