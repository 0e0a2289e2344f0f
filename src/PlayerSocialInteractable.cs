/*
 * Makes another player targetable, labelled with their name and offering "Give Gift" when the
 * runtime allows it. Interaction is forwarded to the runtime with the player's id.
 */
using System.Collections.Generic;
using UnityEngine;
using Wish;
using Object = UnityEngine.Object;
namespace MelveLin
{
    internal sealed class PlayerSocialInteractable : MonoBehaviour, IInteractable
    {
        internal BedRuntime Runtime;
        internal uint PlayerId;
        internal string PlayerName;
        public InteractionInfo InteractionPoint
        {
            get
            {
                var labels = new List<string> { PlayerName };
                // The cast to Object uses Unity's null check, so a destroyed runtime is treated as
                // absent.
                if ((Object)Runtime != null && Runtime.CanGiftPlayer(PlayerId)) labels.Add("Give Gift");
                return new InteractionInfo { transform = transform,
                    interactionPoint = transform.position + new Vector3(0.75f, 0.7f, -0.7f), interactionText = labels,
                    canInteract = (Object)Runtime != null && Runtime.SocialNearby(PlayerId) };
            }
        }
        public void Interact(int kind) { if ((Object)Runtime != null) Runtime.InteractPlayer(PlayerId, kind); }
        public void EndInteract(int kind) { }
        public void Target() { }
        public void UnTarget() { }
    }
}
