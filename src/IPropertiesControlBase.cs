/*
 * Declares a contract for controls that report errors, resolved errors and principal changes
 * through events, and that get a principal, an IAuthDB and three flags through Init.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using NationalInstruments.Security.Authentication.Client;

namespace JallaVik
{
    public interface IPropertiesControlBase
    {
        event OnErrorEventHandler OnError;
        event ErrorResolvedHandler ErrorResolved;
        event PrincipalChangedHandler PrincipalChanged;
        void Init(Principal p, bool hasGetDB, bool hasSetDB, bool isNew, IAuthDB db);
    }
}
