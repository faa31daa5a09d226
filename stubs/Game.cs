// Stand-in for the game's player controller and the voice chat's player state: plain values that the host
// sets. Not the game.
using Dissonance;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public SkinnedMeshRenderer thisPlayerModel;
        public bool isPlayerDead, isInHangarShipRoom;
        public VoicePlayerState voicePlayerState;
    }
}

namespace Dissonance
{
    public class VoicePlayerState
    {
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
    }
}
