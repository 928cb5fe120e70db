/*
 * Wraps a pair of delegates as a typed two-way converter. Both delegates are checked with
 * Internal.Guard when it is built, and each Convert or ConvertBack call goes straight to its
 * delegate.
 */
namespace This.Data {
    using System;
    using System.Windows;

    internal class ValueConverter<TInput, TOutput> : IValueConverter<TInput, TOutput>
    {
        private Func<TInput, TOutput> convert;
        private Func<TOutput, TInput> convertBack;

        public ValueConverter(Func<TInput, TOutput> convert, Func<TOutput, TInput> convertBack)
        {
            Internal.Guard.ThrowArgumentNullException(convert);
            Internal.Guard.ThrowArgumentNullException(convertBack);

            this.convert = convert;
            this.convertBack = convertBack;
        }

        public TOutput Convert(TInput value)
        {
            return convert(value);
        }

        public TInput ConvertBack(TOutput value)
        {
            return convertBack(value);
        }
    }
}
