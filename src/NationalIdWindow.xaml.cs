/*
 * Collects a national ID, token, document ID and description in a modal dialog, and exposes them
 * through read-only properties once the OK button's checksum check passes. Typing in the document
 * ID or description boxes, or filling them with the paste buttons, raises TextChanged, which
 * rebuilds the acknowledgment sentence shown below the fields. Digits are filtered per keystroke,
 * but the full ten-digit and checksum check runs only on OK, where failure shows the error panel
 * and keeps the dialog open. Cancel and the Escape key both close with a false dialog result and
 * leave the properties empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace NotaryRecorder
{
    public partial class NationalIdWindow : Window
    {
        /// <summary>
        /// These stay empty until OK succeeds, so callers should read them only after ShowDialog
        /// returns true.
        /// </summary>
        public string NationalId { get; private set; } = "";
        public string Token { get; private set; } = "";
        public string DocumentId { get; private set; } = "";
        public string Subject { get; private set; } = "";

        public NationalIdWindow(AppSettings? settings = null)
        {
            // Named controls exist only after this call, so building the initial sentence, which
            // has neither optional clause yet, and setting focus must follow it.
            InitializeComponent();
            
            // Initialize certificate text
            UpdateCertificateText();
            
            // Focus on national ID field
            NationalIdTextBox?.Focus();
        }

        private void PasteDocumentId_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are logged here instead of escaping the click handler.
            try
            {
                var clipboard = Clipboard.GetText();
                // Only non-blank clipboard text replaces the box, so an empty clipboard keeps the
                // current value; assigning Text raises TextChanged, which refreshes the sentence.
                if (!string.IsNullOrWhiteSpace(clipboard) && DocumentIdTextBox != null)
                {
                    DocumentIdTextBox.Text = clipboard.Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در چسباندن شناسه سند", ex);
            }
        }

        private void PasteSubject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var clipboard = Clipboard.GetText();
                // Same rule as the document ID paste, applied to the description box.
                if (!string.IsNullOrWhiteSpace(clipboard) && SubjectTextBox != null)
                {
                    SubjectTextBox.Text = clipboard.Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در چسباندن شرح سند", ex);
            }
        }

        /// <summary>
        /// OK repeats the digit check in ValidateNationalId, so this filter only shapes what is
        /// typed.
        /// </summary>
        private void NationalIdTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Allow only digits
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
        }

        /// <summary>
        /// Builds the sentence from a fixed opening, an optional document ID clause, an optional
        /// description clause and a fixed closing; a blank field drops its clause, so with both
        /// empty only the opening and closing remain. Inputs are trimmed first. An exception is
        /// logged and replaced by a red error message, and a later success resets the colour to
        /// black.
        /// </summary>
        private void UpdateCertificateText()
        {
            try
            {
                if (CertificateTextBlock == null) return;

                var documentId = DocumentIdTextBox?.Text?.Trim() ?? "";
                var subject = SubjectTextBox?.Text?.Trim() ?? "";

                var certificateText = new System.Text.StringBuilder();
                certificateText.Append("از مفاد سند");
                
                if (!string.IsNullOrWhiteSpace(documentId))
                {
                    certificateText.Append($" شماره شناسه {documentId}");
                }
                
                if (!string.IsNullOrWhiteSpace(subject))
                {
                    certificateText.Append($" با شرح {subject}");
                }
                
                certificateText.Append(" مطلع می‌باشم");

                CertificateTextBlock.Text = certificateText.ToString();
                CertificateTextBlock.Foreground = System.Windows.Media.Brushes.Black;
            }
            catch (Exception ex)
            {
                Logger.Error("خطا در به‌روزرسانی متن گواهی", ex);
                if (CertificateTextBlock != null)
                {
                    CertificateTextBlock.Text = "خطا در تولید متن گواهی";
                    CertificateTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                }
            }
        }

        /// <summary>
        /// The panel stays visible until the next OK press hides it.
        /// </summary>
        private void ShowError(string message)
        {
            if (ErrorText != null && ErrorBorder != null)
            {
                ErrorText.Text = message;
                ErrorBorder.Visibility = Visibility.Visible;
            }
        }

        private void HideError()
        {
            if (ErrorBorder != null)
            {
                ErrorBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier error so only the current attempt's result shows.
            HideError();
            
            // Validate national ID
            var nationalId = NationalIdTextBox?.Text?.Trim() ?? "";
            
            if (!ValidateNationalId(nationalId))
            {
                // On failure no property is set, and the ID is selected so retyping replaces it.
                ShowError("کد ملی نامعتبر است. لطفاً کد ملی ۱۰ رقمی صحیح را وارد کنید.");
                NationalIdTextBox?.Focus();
                NationalIdTextBox?.SelectAll();
                return;
            }
            
            // National ID is valid
            NationalId = nationalId;
            // Token, document ID and description are stored trimmed but unvalidated, and may be
            // empty.
            Token = TokenTextBox?.Text?.Trim() ?? "";
            DocumentId = DocumentIdTextBox?.Text?.Trim() ?? "";
            Subject = SubjectTextBox?.Text?.Trim() ?? "";
            
            // Setting DialogResult requires the window to have been opened with ShowDialog;
            // otherwise WPF throws.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Validates Iranian national ID (کد ملی)
        /// </summary>
        private bool ValidateNationalId(string code)
        {
            // Rejects anything but exactly ten ASCII digits, and IDs of one repeated digit such as
            // 1111111111, before the check digit is tested.
            if (string.IsNullOrWhiteSpace(code) || code.Length != 10)
                return false;

            if (!Regex.IsMatch(code, @"^[0-9]{10}$"))
                return false;

            if (code == new string(code[0], 10))
                return false;

            // Calculate checksum
            int sum = 0;
            // Weights the first nine digits from 10 down to 2: for 123456789 the sum is
            // 10+18+24+28+30+30+28+24+18 = 210.
            for (int i = 0; i < 9; i++)
            {
                sum += (code[i] - '0') * (10 - i);
            }

            // For that example 210 % 11 is 1, so the tenth digit must be 1 and 1234567891 passes.
            int remainder = sum % 11;
            int checkDigit = code[9] - '0';

            // Remainders 0 and 1 are the check digit itself; 2 to 10 map to 11 minus the
            // remainder, so 000000001 gives sum 2, remainder 2 and needs check digit 9.
            if (remainder < 2)
            {
                return checkDigit == remainder;
            }
            else
            {
                return checkDigit == (11 - remainder);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape goes through the Cancel handler so both paths give the same false result;
            // marking it handled stops further processing of the key.
            if (e.Key == Key.Escape)
            {
                CancelButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        private void DocumentIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Fires on each keystroke and on paste, keeping the sentence in step with the box.
            UpdateCertificateText();
        }

        private void SubjectTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCertificateText();
        }

        private void DocumentIdTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateCertificateText();
        }

        private void SubjectTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateCertificateText();
        }

        private void CertificateTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void ExtraFieldTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
    }
}
