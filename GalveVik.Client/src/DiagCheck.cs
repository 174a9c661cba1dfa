namespace GalveVik.Client
{
    public enum DiagState { Ok, Warn, Fail }

    // Um item do checklist de diagnóstico: estado de cada pré-requisito e, quando falta algo, o que fazer.
    public sealed class DiagCheck
    {
        public string Title { get; init; } = "";
        public string Detail { get; set; } = "";
        public DiagState State { get; set; }
        public string Fix { get; set; }   // "o que fazer"
        /// <summary>
        /// This is derived from State each time it is read. "•" only appears for a value outside
        /// the enum.
        /// </summary>
        public string Icon => State switch
        {
            DiagState.Ok => "✓",
            DiagState.Warn => "⚠",
            DiagState.Fail => "✗",
            _ => "•",
        };
    }
}
