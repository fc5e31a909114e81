/*
 * Names three tones; Attention is first, so it is the default.
 */
namespace Dalrovan.Core.Activity;

public enum BriefTone { Attention, Info, Good }
