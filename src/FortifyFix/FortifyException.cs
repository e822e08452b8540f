/*
 * Throws exceptions from a message string, either as a plain Exception or through a factory the
 * caller supplies, and reads Exception.Message through a delegate bound to the property getter.
 */
using System;

namespace FortifyFix;

public static class FortifyException
{
    public static void FortyfyException(this string msg)
        {
            throw new Exception(msg);
        }

        /// <summary>
        /// The factory picks the exception type; if it returns null, throwing null raises a
        /// NullReferenceException instead.
        /// </summary>
        public static void FortyfyException(this string msg, Func<string, Exception> func)
        {
            throw func(msg);
        }

        /// <summary>
        /// An open-instance delegate over the Message getter takes the exception as its argument,
        /// so one delegate serves every instance.
        /// </summary>
        private static Func<Exception, string> Fortify_G_E_T_Msg_Del = (Func<Exception, string>)typeof(Exception).GetProperty("Message").GetGetMethod().CreateDelegate(typeof(Func<Exception, string>));

        public static string Fortify_G_E_T_Msg(this Exception e)
        {
            return Fortify_G_E_T_Msg_Del(e);
        }

        internal class FortifyTest : IFortifyTest
        {
            public async Task RunTest()
            {
                await Task.Yield();
                FE.CheckFields(typeof(FortifyException));
            }
        }
    
}
