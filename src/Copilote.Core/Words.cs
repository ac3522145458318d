using System.Globalization;
using System.Text;

namespace Copilote.Core;
public static class Words {
  public static string Normalize(string text) {
    var result = new StringBuilder();
    var decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
    foreach (var letter in decomposed) {
      // Dropping marks after FormD strips accents: "é" splits into "e" plus a combining acute.
      if (CharUnicodeInfo.GetUnicodeCategory(letter) != UnicodeCategory.NonSpacingMark)
        result.Append(char.IsLetterOrDigit(letter) ? letter : ' ');
    }
    // Split with RemoveEmptyEntries collapses runs of spaces and trims ends; all-punctuation input
    // yields an empty string.
    return string.Join(' ', result.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
  }
}
