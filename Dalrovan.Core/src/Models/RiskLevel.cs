namespace Dalrovan.Core.Models;

/// <summary>How careful a user must be before removing something; ordered, so the higher wins.</summary>
public enum RiskLevel { Safe, Review, Advanced }
