namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>What the engine is being used for.</summary>
    public enum EngineUse
    {
        /// <summary>
        /// Fix is the default value, so an unset use reads as a fix run.
        /// </summary>
        Fix,
        Ctb,
    }
}
