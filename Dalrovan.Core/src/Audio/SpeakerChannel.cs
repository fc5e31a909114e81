/*
 * Three channel choices; Both is value zero, so it is the default.
 */
namespace Dalrovan.Core.Audio;

public enum SpeakerChannel { Both, Left, Right }
