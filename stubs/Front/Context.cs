// Stand-in of the POS front (see Program.cs): the log, the integration service and the view
// manager it hands to the plug-ins. The log and popups print; each dialog reads its answer from the
// next input line (comment lines skipped): an empty line, `cancel` or the end of the input is the
// cashier cancelling it, answered the way the SDK lets that dialog cancel (null, default or false).
//   yes/no:       yes, y, да or the yes button's text
//   keyboard:     the text
//   chooser:      the item's number (1, 2, ...) or its text
//   input dialog: `barcode <code>`, `card <track>` or `phone <number>` on a tab the dialog enables;
//                 anything else is the numeric/text tab (a number where its mode is Decimal or Float)
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Front
{
    public sealed partial class FrontHost : ILog, IPluginIntegrationService, IViewManager
    {
        public void Info(string message) { Print("[log INFO] " + message); }
        public void Warn(string message) { Print("[log WARN] " + message); }
        public void Error(string message, Exception exception)
        {
            Print("[log ERROR] " + message + (exception == null ? "" : " | " + exception.GetType().Name + ": " + exception.Message));
        }

        public string GetConfigsDirectoryPath() { return configsFolder; }
        /// <summary>A front version inside the V9 profile of src/FrontHostContracts.json.</summary>
        public string GetApplicationVersion() { return "9.1.0.0"; }

        public void ShowOkPopup(string title, string message, object option1 = null) { Print("[popup] " + title + ": " + message); }
        public void ShowErrorPopup(string message, object option1 = null) { Print("[error popup] " + message); }
        public void ChangeProgressBarMessage(string message) { Print("[progress] " + message); }

        public bool ShowYesNoPopup(string title, string message, string yesText, string noText)
        {
            Print("[yes/no] " + title + ": " + message + " (" + yesText + " / " + noText + ")");
            string answer = Answer();
            return answer != null && (answer.Equals("yes", StringComparison.OrdinalIgnoreCase) || answer.Equals("y", StringComparison.OrdinalIgnoreCase)
                || answer.Equals("да", StringComparison.OrdinalIgnoreCase) || answer.Equals(yesText, StringComparison.OrdinalIgnoreCase));
        }

        public string ShowKeyboard(string title, string initialText, bool option1, int maxLength, bool option2, bool option3, string okText, string cancelText)
        {
            Print("[keyboard] " + title + " (" + okText + " / " + cancelText + ")");
            string answer = Answer();
            // The keyboard takes no more than maxLength characters.
            return answer == null || answer.Length <= maxLength ? answer : answer.Substring(0, maxLength);
        }

        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> text, T selected, ButtonWidth buttonWidth)
        {
            Print("[chooser] " + title);
            for (int i = 0; i < items.Count; i++) Print("  " + (i + 1) + ". " + text(items[i]));
            string answer = Answer();
            if (answer == null) return default(T);
            for (int i = 0; i < items.Count; i++)
                if (answer == (i + 1).ToString(CultureInfo.InvariantCulture) || answer == text(items[i])) return items[i];
            Print("  (no such item: cancelled)");
            return default(T);
        }

        public InputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings, object option1 = null, object option2 = null)
        {
            Print("[input] " + title + ": " + message);
            string answer = Answer();
            if (answer == null) return null;
            int space = answer.IndexOf(' ');
            string tab = space < 0 ? "" : answer.Substring(0, space), value = space < 0 ? "" : answer.Substring(space + 1).Trim();
            if (settings.EnableBarcode && tab == "barcode") return new BarcodeInputDialogResult { Barcode = value };
            if (settings.EnableCardSlider && tab == "card") return new CardInputDialogResult { Track2 = value, FullCardTrack = value };
            if (settings.EnablePhone && tab == "phone") return new PhoneInputDialogResult { PhoneNumber = value };
            // The numeric keypad of a Decimal or Float tab takes numbers only.
            if (settings.NumericInputMode != NumericInputMode.Any && !decimal.TryParse(answer, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            {
                Print("  (not a number: cancelled)");
                return null;
            }
            return new StringInputDialogResult { Result = answer };
        }

        public void NavigateToOrderAfterOperation(IOrder order)
        {
            Print("[front] back to order " + order.Id.ToString("N"));
            currentOrder = order.Id;
        }

        /// <summary>The next non-comment input line, or null when the cashier cancels.</summary>
        private string Answer()
        {
            string line;
            do line = input.ReadLine()?.Trim();
            while (line != null && line.StartsWith("#", StringComparison.Ordinal));
            Print("  < " + (line ?? "(end of input)"));
            return string.IsNullOrEmpty(line) || line.Equals("cancel", StringComparison.OrdinalIgnoreCase) ? null : line;
        }
    }
}
