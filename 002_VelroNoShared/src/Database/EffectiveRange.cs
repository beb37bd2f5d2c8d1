/*
 * Holds a min–max range, e.g. 0.5 and 2 render as "0.5 - 2"; FullText adds the condition in
 * parentheses only when conditional and non-empty.
 */
namespace VelroNo.Shared.Database
{
    public class EffectiveRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public bool IsConditional { get; set; }
        public string ConditionText { get; set; } = "";
        public string Note { get; set; } = "";
        public string Text => $"{Min:0.##} - {Max:0.##}";
        public string FullText => IsConditional && ConditionText.Length > 0
            ? Text + "  (" + ConditionText + ")" : Text;
    }
}
