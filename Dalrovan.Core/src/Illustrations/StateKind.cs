namespace Dalrovan.Core.Illustrations;

/// <summary>Which picture an empty, finished or problem state shows.</summary>
public enum StateKind { Empty, Partial, Success, Saved, NotFound, Problem, ActionNeeded, Finished, Loading, NoResults, Search, Watching }
