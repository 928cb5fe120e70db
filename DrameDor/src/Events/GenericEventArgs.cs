/*
 * EventArgs subclass holding one value of any type, set through the constructor.
 */
using System;

namespace DrameDor.Events
{
    public class GenericEventArgs<T>
        : EventArgs
    {
        public GenericEventArgs(T parameter)
        {
            Parameter = parameter;
        }

        public T Parameter { get; set; }
    }
}
