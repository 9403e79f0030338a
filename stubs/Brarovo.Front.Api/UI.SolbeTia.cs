// Stand-in for the host SDK's input dialog and popups, as 001 (SolbeTia) calls them.
namespace Brarovo.Front.Api.UI
{
    public enum NumericInputMode { None, Integer, Decimal }

    public sealed class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public decimal MinDecimalValue { get; set; }
        public decimal MaxDecimalValue { get; set; }
        public bool EnableCardSlider { get; set; }
    }

    /// <summary>What the user entered in an extended input dialog: a typed value, a scanned barcode or a card.</summary>
    public abstract class InputDialogResult
    {
    }

    public sealed class StringInputDialogResult : InputDialogResult
    {
        public string Result { get; set; }
    }

    public sealed class BarcodeInputDialogResult : InputDialogResult
    {
        public string Barcode { get; set; }
    }

    public sealed class CardInputDialogResult : InputDialogResult
    {
        public string Track2 { get; set; }
    }

    public partial interface IViewManager
    {
        /// <summary>Returns what was entered, or null when the dialog is cancelled.</summary>
        InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
        void ShowOkPopup(string title, string message);
        void ChangeProgressBarMessage(string message);
    }
}
