/*
 * Helpers that flatten an exception chain into one string, or run a delegate and turn any
 * exception it throws into the default of its result type. The OutsourceException overloads differ
 * only in arity and sync versus async. None of them logs or rethrows, so a caller cannot tell a
 * thrown exception from a delegate that really returned default.
 */
using System;
using System.Threading.Tasks;

namespace SharedFunctions
{
    public static class ExceptionUtils
    {
        /// <summary>
        /// Display all messages from the exception including the inner exceptions
        /// </summary>
        public static string GetaAllMessages(this Exception exp)
        {
            var messages = string.Empty;
            Exception current = exp;
            do
            {
                // Messages are appended with no separator, so an outer "A failed." over an inner
                // "B." gives "A failed.B."; a null exp throws NullReferenceException here.
                messages += string.IsNullOrEmpty(current.Message) ? string.Empty : current.Message;
                current = current.InnerException;
            }
            while (current != null);

            return messages;
        }



        public static T OutsourceException<T>(Func<T> func)
        {
            // Any exception yields default(T): null for reference types, 0 for int.
            var result = default(T);
            try
            {
                result = func();
            }
            catch
            {
                //yea sry nothing here ;)
            }

            return result;
        }

        public static T OutsourceException<U, T>(Func<U, T> func, U arg)
        {
            var result = default(T);
            try
            {
                result = func(arg);
            }
            catch
            {
                //yea sry nothing here ;)
            }

            return result;
        }

        public static void OutsourceException<T>(Action<T> action, T arg)
        {
            try
            {
                action(arg);
            }
            catch
            {
                //yea sry nothing here ;)
            }
        }

        public async static Task<V> OutsourceException<T, U, V>(Func<T, U, Task<V>> action, T arg, U arg2)
        {
            V result;
            try
            {
                // Awaiting inside try also catches exceptions that fault the returned task, not
                // only ones thrown synchronously.
                result = await action(arg, arg2);
            }
            catch
            {
                result = default;
                //yea sry nothing here ;)
            }

            return result;
        }


    }
}
