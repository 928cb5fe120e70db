/*
 * A dialog outcome identified only by its display text, with a fixed set of predefined outcomes
 * created once in the static constructor. Equality and hashing both use DisplayText, so separate
 * instances with the same text compare equal and hash alike.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DrameDor.Controls.Dialogs.DialogService
{
    public class DialogResult : IEquatable<DialogResult>
    {
        public static DialogResult Invalid   { get; private set; }
        public static DialogResult Yes       { get; private set; }
        public static DialogResult No        { get; private set; }
        public static DialogResult Ok        { get; private set; }
        public static DialogResult Cancel    { get; private set; }
        public static DialogResult Back      { get; private set; }
        public static DialogResult Accept    { get; private set; }

        public string DisplayText { get; set; }

        static DialogResult()
        {
            Invalid     = new DialogResult("Invalid");
            Yes         = new DialogResult("Yes");
            No          = new DialogResult("No");
            Ok          = new DialogResult("Ok");
            Cancel      = new DialogResult("Cancel");
            Back        = new DialogResult("Back");
            Accept      = new DialogResult("Accept");
        }

        /// <summary>
        /// The parameterless constructor produces a value equal to the predefined Invalid result,
        /// because only the text is compared.
        /// </summary>
        public DialogResult()
        {
            DisplayText = "Invalid";
        }

        public DialogResult(string displayText)
        {
            DisplayText = displayText;
        }

        /// <summary>
        /// For a null argument, other?.DisplayText is null, so the result is false unless this
        /// instance's DisplayText is itself null.
        /// </summary>
        public bool Equals([AllowNull] DialogResult other)
        {
            return DisplayText == other?.DisplayText;
        }

        public override bool Equals(object obj) => Equals(obj as DialogResult);

        public override int GetHashCode() => DisplayText.GetHashCode();
    }
}
