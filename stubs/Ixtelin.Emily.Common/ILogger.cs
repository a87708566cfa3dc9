// Stand-in for the maker's common library (Ixtelin.Emily.Common): the logging calls the parts make.
using System;

namespace Ixtelin.Emily.Common
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Debug(Exception exception);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
    }
}
