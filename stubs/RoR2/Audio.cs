// Stand-in for RoR2.Audio (not the real game): networked sound event indices; no sound is played.
namespace RoR2.Audio;

public enum NetworkSoundEventIndex { Invalid = -1 }
