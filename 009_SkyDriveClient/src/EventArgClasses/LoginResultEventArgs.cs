/*
 * Carries a login outcome and its error text to event handlers; the constructor's capitalized
 * parameter fills the lowercase field.
 */
using System;
using SkyDriveClient;
namespace SkyDriveClient.EventArgClasses
{
    public class LoginResultEventArgs:EventArgs
    {
        public LoginResult result;
        public string ErrorString;
        public LoginResultEventArgs(LoginResult Result, string errorString)
        {
            result = Result;
            ErrorString = errorString;
        }
    }
}
