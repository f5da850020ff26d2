namespace Common.Tools
{
    /// <summary>
    /// Lists the tools that IToolView.StartTool can start; ManualContourTool, as the first member,
    /// has the default value zero.
    /// </summary>
    public enum Tools
    {
        ManualContourTool,
        CropTool,
        TransformContourTool,
        MagicWandTool,
        DesaturateTool,
        RemoveContourTool,
        DuplicateContourTool,
        BezierContourTool,
        RoundTool,
        MarquiseTool,
        OvalTool,
        PearTool,
        LiveViewTool,
        CustomWBTool
    }
}
