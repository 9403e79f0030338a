// Stand-in for the host's input dialog and popups (001 SolbeTia): prints them and reads the answer from the next input line.
using Brarovo.Front.Api.UI;

namespace FrontHost
{
    public sealed partial class ConsoleViewManager
    {
        /// <summary>The answer line: "barcode <text>", "card <track2>", a typed value, or empty to cancel.</summary>
        public InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            host.Print($"[input] {title}: {message}");
            var answer = host.ReadAnswer();
            if (string.IsNullOrEmpty(answer))
                return null;
            if (answer.StartsWith("barcode "))
                return new BarcodeInputDialogResult { Barcode = answer.Substring(8) };
            if (answer.StartsWith("card "))
                return new CardInputDialogResult { Track2 = answer.Substring(5) };
            return new StringInputDialogResult { Result = answer };
        }

        public void ShowOkPopup(string title, string message) => host.Print($"[ok popup] {title}: {message}");

        public void ChangeProgressBarMessage(string message) => host.Print($"[progress] {message}");
    }
}
