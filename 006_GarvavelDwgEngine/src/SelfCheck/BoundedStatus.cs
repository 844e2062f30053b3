namespace Garvavel.DwgEngine.SelfCheck {
    /// <summary>How a bounded call ended.</summary>
    public enum BoundedStatus { Completed, TimedOut, Faulted }
}
