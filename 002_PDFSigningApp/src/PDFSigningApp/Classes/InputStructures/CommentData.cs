namespace PDFSigningApp.Classes.InputStructures
{
  /// <summary>
  /// A named comment's text and how it is drawn (SetCommentText takes it as JSON).
  /// </summary>
  public class CommentData
  {
    public string Name { get; set; }
    public string Text { get; set; }
    public string FontName { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    public string Color { get; set; } = "#000000";
  }
}
