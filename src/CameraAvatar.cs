using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// A copy of the local player's third-person body for the base camera. Its renderers stay off
    /// except between Show and Hide, so only the base camera's render sees it; it follows the
    /// player's body pose and animator parameters, and triggers are forwarded as they are set.
    /// </summary>
    internal sealed class CameraAvatar : IDisposable
    {
        private readonly EntityPlayerLocal player;
        private Transform source;
        private Animator sourceAnimator, animator;
        private GameObject copy;

        public Renderer[] BodyRenderers { get; private set; }

        public CameraAvatar(EntityPlayerLocal player)
        {
            this.player = player;
            Build();
        }

        private void Build()
        {
            source = player.emodel != null ? player.emodel.GetModelTransform() : null;
            if (source == null) throw new InvalidOperationException("Kein Spielermodell zum Kopieren vorhanden.");
            copy = UnityEngine.Object.Instantiate(source.gameObject);
            copy.name = "ZENVITIA BaseCam Avatar";
            sourceAnimator = source.GetComponentInChildren<Animator>();
            animator = copy.GetComponentInChildren<Animator>();
            BodyRenderers = copy.GetComponentsInChildren<Renderer>(true);
            // In first person the player's own body only casts shadows; the copy is a full body.
            foreach (Renderer body in BodyRenderers) { body.shadowCastingMode = ShadowCastingMode.On; body.enabled = false; }
            UpdateAnimation();
        }

        public bool IsFor(EntityPlayerLocal current) { return current == player; }

        public void UpdateAnimation()
        {
            copy.transform.SetPositionAndRotation(source.position, source.rotation);
            if (sourceAnimator == null || animator == null) return;
            // Triggers are not values; they arrive through OnAnimationTrigger.
            foreach (AnimatorControllerParameter parameter in sourceAnimator.parameters)
            {
                int id = parameter.nameHash;
                if (parameter.type == AnimatorControllerParameterType.Float) animator.SetFloat(id, sourceAnimator.GetFloat(id));
                else if (parameter.type == AnimatorControllerParameterType.Int) animator.SetInteger(id, sourceAnimator.GetInteger(id));
                else if (parameter.type == AnimatorControllerParameterType.Bool) animator.SetBool(id, sourceAnimator.GetBool(id));
            }
        }

        public void Show() { foreach (Renderer body in BodyRenderers) if (body != null) body.enabled = true; }

        public void Hide() { foreach (Renderer body in BodyRenderers) if (body != null) body.enabled = false; }

        /// <summary>
        /// The player's own model regenerated its meshes (other clothes, armour), so the copy is
        /// built again from it.
        /// </summary>
        public void OnMeshesChanged(EModelSDCS model)
        {
            if (model != player.emodel) return;
            UnityEngine.Object.Destroy(copy);
            Build();
        }

        public void OnAnimationTrigger(AvatarController owner, int hash, bool set)
        {
            if (animator == null || player.emodel == null || owner != player.emodel.avatarController) return;
            if (set) animator.SetTrigger(hash); else animator.ResetTrigger(hash);
        }

        public bool OwnsAnimator(Animator current) { return current != null && current == animator; }

        public void Dispose() { if (copy != null) UnityEngine.Object.Destroy(copy); }
    }
}
