namespace SelreNex.Models
{
    /// <summary>
    /// What ManualSealCreatorWindow draws. The starting values match the XAML's first selections
    /// and slider values.
    /// </summary>
    public class SealConfiguration
    {
        public SealType SealType { get; set; }
        public SealShape Shape { get; set; }
        public TextLayout Layout { get; set; }
        public string Text { get; set; } = string.Empty;
        public string FontFamilyName { get; set; } = "Yu Mincho";
        public double FontSizeScale { get; set; } = 1;
        public int Size { get; set; } = 200;
        public int Width { get; set; } = 200;
        public int Height { get; set; } = 200;
    }

    // The enums follow the order of the window's combo box items, since it casts SelectedIndex.

    /// <summary>個人印, 法人印</summary>
    public enum SealType
    {
        Personal,
        Corporate
    }

    /// <summary>
    /// SealGalleryWindow reads these names back from the stored Shape.
    /// </summary>
    public enum SealShape
    {
        Circle,
        Square,
        Ellipse
    }

    public enum TextLayout
    {
        Horizontal,
        Vertical,
        Circular,
        TwoLines
    }
}
