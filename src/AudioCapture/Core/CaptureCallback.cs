/*
 * Declares the two callback signatures that MediaSource's recording calls accept.
 */
namespace AudioCapture.Core
{
    public delegate void FnOnResult(Base pResult);
    public delegate int FnOnCompleteCallback(string text);
}
