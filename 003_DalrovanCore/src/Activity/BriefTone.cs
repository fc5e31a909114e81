namespace Dalrovan.Core.Activity;

public enum BriefTone { Good, Info, Attention }
