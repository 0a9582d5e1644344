/*
 * Counts nested busy sections: Enter increments the count, Dispose decrements it, and Busy is true
 * while it is above zero.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class SimpleMonitor : IDisposable
    {
        int _busyCout;

        public void Enter()
        {
            _busyCout++;
        }

        public void Dispose()
        {
            _busyCout--;
        }

        public bool Busy { get { return _busyCout > 0; } }
    }
}
