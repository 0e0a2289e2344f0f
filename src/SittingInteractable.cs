/*
 * Connects a seat object to the game's interaction system and drives its SittingRuntime each
 * frame. SittingInteractable builds the prompt and passes interaction types to the runtime.
 * SittingLate runs the runtime's priority, seated-item and after-frame steps late in the frame.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Wish;

namespace MelveLin
{
    /// <summary>
    /// An execution order of 20000 runs this Update and LateUpdate after scripts with a lower order
    /// value, so the runtime works on the state those scripts left for the frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class SittingLate : MonoBehaviour
    {
        internal SittingRuntime Runtime;
        private void Update()
        { if (Runtime != null && Runtime.isActiveAndEnabled) { Runtime.Prioritize(); Runtime.UseSeatedItem(); } }
        private void LateUpdate()
        { if (Runtime != null && Runtime.isActiveAndEnabled) Runtime.AfterFrame(); }
    }

    public sealed class SittingInteractable : MonoBehaviour, IInteractable
    {
        internal SittingRuntime Runtime;
        private readonly List<string> _sit = new List<string> { "Sit" };
        private readonly List<string> _stand = new List<string> { "Stand up" };
        private readonly List<string> _hammock = new List<string> { "Sit", "Sleep Options" };
        public InteractionInfo InteractionPoint
        {
            get
            {
                // With no Runtime the prompt sits at this transform, can't be used and reads
                // "Sit". Being seated takes precedence over hammock options, so a seated player
                // only ever sees "Stand up".
                return new InteractionInfo { transform = transform,
                    interactionPoint = Runtime == null ? transform.position : Runtime.PromptAt,
                    canInteract = Runtime != null && Runtime.PromptReady,
                    interactionText = Runtime != null && Runtime.Seated ? _stand : Runtime != null && Runtime.HammockOptions ? _hammock : _sit };
            }
        }
        public void Interact(int type)
        {
            if (Runtime == null) return;
            // Type 0 goes to Runtime.Interact and type 1 to SleepOptions; any other type does
            // nothing.
            if (type == 0) Runtime.Interact();
            else if (type == 1) Runtime.SleepOptions();
        }
        /// <summary>
        /// Ending any interaction type while seated calls Runtime.Interact again, whatever the type
        /// was.
        /// </summary>
        public void EndInteract(int type) { if (Runtime != null && Runtime.Seated) Runtime.Interact(); }
        public void Target() { }
        public void UnTarget() { }
    }
}
