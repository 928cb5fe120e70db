/*
 * Converts TInput to TOutput and back through a strongly typed pair.
 */
using System;

namespace This.Data
{
    public interface IValueConverter<TInput, TOutput>
    {
        TOutput Convert(TInput value);
        TInput ConvertBack(TOutput value);
    }
}
