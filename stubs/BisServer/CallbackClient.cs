// Part of the stand-in server: a session of a client that the server calls back.
using System;

namespace BisServer
{
    public abstract class CallbackClient<TCallback> where TCallback : class
    {
        /// <summary>
        /// The client's callback channel; null before it is known and after the client is gone.
        /// </summary>
        protected TCallback Callback { get; set; }

        /// <summary>
        /// Sends a callback. One to a client that is gone is dropped, and so are all later ones.
        /// </summary>
        public void Send(Action<TCallback> call)
        {
            TCallback callback = Callback;
            if (callback == null)
                return;
            try
            {
                call(callback);
            }
            catch (Exception e)
            {
                Callback = null;
                Console.Error.WriteLine("BisServer: client gone, callback dropped: {0}", e.Message);
            }
        }
    }
}
