// Stand-in of the host SDK Resto.Front.Api (dialogs of the front), for building and running the
// plug-in here. Only the members src/ calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    /// <summary>
    /// The front's dialogs. A trailing parameter that callers leave out or pass as null is an
    /// optional object: no caller shows its meaning.
    /// </summary>
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message, object option1 = null);
        void ShowErrorPopup(string message, object option1 = null);
        bool ShowYesNoPopup(string title, string message, string yesText, string noText);
        /// <summary>The entered text, or null when cancelled.</summary>
        string ShowKeyboard(string title, string initialText, bool option1, int maxLength, bool option2, bool option3, string okText, string cancelText);
        /// <summary>The chosen item, or default when cancelled.</summary>
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> text, T selected, ButtonWidth buttonWidth);
        /// <summary>The result of the tab the cashier used, or null when cancelled.</summary>
        InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings, object option1 = null, object option2 = null);
        void ChangeProgressBarMessage(string message);
        void NavigateToOrderAfterOperation(IOrder order);
    }

    public enum ButtonWidth { Wide }

    public enum NumericInputMode { Any, Decimal, Float }

    /// <summary>The tabs of the extended input dialog.</summary>
    public sealed class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }
}

namespace Resto.Front.Api.Data.View
{
    public abstract class InputDialogResult { }

    public sealed class BarcodeInputDialogResult : InputDialogResult { public string Barcode { get; set; } }

    public sealed class CardInputDialogResult : InputDialogResult
    {
        public string Track2 { get; set; }
        public string FullCardTrack { get; set; }
    }

    public sealed class PhoneInputDialogResult : InputDialogResult { public string PhoneNumber { get; set; } }

    /// <summary>The numeric or text tab's input.</summary>
    public sealed class StringInputDialogResult : InputDialogResult { public string Result { get; set; } }
}
