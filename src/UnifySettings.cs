/*
 * Holds the unify options, read once from the main window's attributes, and a step counter that
 * drives the window's progress display. SetTotalSteps has to be called first; until then
 * totalSteps is 0 and AdvanceProgress reports nothing.
 */
using CS_Unify_Bolt_Holes_ML103;

// ReSharper disable once CheckNamespace
internal class UnifySettings
{
    #region Fields

    private readonly MainWindow window;
    private int totalSteps;
    private int currentStep;

    private bool useFixedOffsets;
    private double tolerance;

    private int mode;

    private bool compareGeometry;
    private double mergeDistance;

    #endregion

    #region constructors

    public UnifySettings(MainWindow window)
    {
        this.window = window;
        // Both flags are true only when the stored attribute is 0.
        UseFixedOffsets = this.window.GetTeklaAttributeValue<int>(StringTable.GetString(37304)) == 0;
        CompareGeometry = this.window.GetTeklaAttributeValue<int>(StringTable.GetString(37316)) == 0;
        Mode = this.window.GetTeklaAttributeValue<int>(StringTable.GetString(37332));
        // A negative value falls back to 1: -5 gives 1, and 2.5 stays 2.5.
        Tolerance = this.window.GetTeklaAttributeValue<double>(StringTable.GetString(37358)) < 0 ? 1 : this.window.GetTeklaAttributeValue<double>(StringTable.GetString(37358));
        MergeDistance = this.window.GetTeklaAttributeValue<double>(StringTable.GetString(37368)) < 0 ? 1 : this.window.GetTeklaAttributeValue<double>(StringTable.GetString(37368));
        currentStep = 0;
        totalSteps = 0;
    }

    #endregion

    #region properties

    public bool UseFixedOffsets
    {
        get => useFixedOffsets;
        private set => useFixedOffsets = value;
    }

    public double Tolerance
    {
        get => tolerance;
        private set => tolerance = value;
    }

    public int Mode
    {
        get => mode;
        private set => mode = value;
    }

    public bool CompareGeometry
    {
        get => compareGeometry;
        private set => compareGeometry = value;
    }

    public double MergeDistance
    {
        get => mergeDistance;
        private set => mergeDistance = value;
    }

    #endregion

    #region methods

    public void ReportCurrentProgress()
    {
        // Reports the total rather than the current step, which marks the work as complete.
        window.ReportProgress(totalSteps);
    }

    public void AdvanceProgress()
    {
        // Calls beyond the total are ignored.
        if (currentStep < totalSteps)
        {
            currentStep = currentStep + 1;
            window.ReportProgress(currentStep);
        }
    }

    public void SetTotalSteps(int steps)
    {
        // Resets the count to 0 so that a new run starts from the beginning.
        window.SetUpReportProgress(steps);
        currentStep = 0;
        totalSteps = steps;
    }

    #endregion
}
