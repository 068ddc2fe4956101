// Types of the phone-screen layout snapshot in GeneratedLayoutApplyProperties.cs (global namespace); the layout engine's geometry is Layouts/Targeting.
public sealed class GeneratedLayoutApplyProperty
{
    public string TargetId { get; set; } = "";
    public GeneratedLayoutApplyPropertySet? RectangleTransform { get; set; }
    public GeneratedLayoutApplyPropertySet? Text { get; set; }
    public GeneratedLayoutApplyPropertySet? Graphic { get; set; }
}

public sealed class GeneratedLayoutApplyPropertySet
{
    public string? AnchorMin { get; set; }
    public string? AnchorMax { get; set; }
    public string? Pivot { get; set; }
    public string? AnchoredPosition { get; set; }
    public string? SizeDelta { get; set; }
    public string? FontSize { get; set; }
    public string? Color { get; set; }
    public string? Material { get; set; }
}
