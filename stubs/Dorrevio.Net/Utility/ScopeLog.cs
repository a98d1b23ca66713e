// Stand-in for the maker's Dorrevio.Net library: traces entering and leaving the calling method.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;

namespace Dorrevio.Net.Utility
{
    public sealed class ScopeLog : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private readonly string _scope;

        public ScopeLog([CallerMemberName] string member = "", [CallerFilePath] string file = "")
        {
            _scope = Path.GetFileNameWithoutExtension(file) + "." + member;
            DorrevioLog.Trace(log, "Entering " + _scope);
        }

        public void Dispose()
        {
            DorrevioLog.Trace(log, "Leaving " + _scope);
        }
    }
}
