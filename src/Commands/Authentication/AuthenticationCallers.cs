/*
 * Routes an authentication action name to one call on a new Pegasus.HMRCRest.Authentication object
 * and converts that call's IResult into a SimpleMessage. DoAction picks the handler by exact
 * action name. Each handler reads the parameters it needs from the NamedStringsMessage, builds its
 * own Authentication from the storage, logging and API control passed in, makes a single call, and
 * passes the result to ResultToSimpleMessage. The class holds no fields, so nothing is shared
 * between calls. An unrecognised action returns a failed message instead of throwing.
 */
using Pegasus.HMRCRest;
using Pegasus.HMRCRestInterfaces;
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Commands.Authentication
{
    internal static class AuthenticationCallers
    {
        /// <summary>
        /// The switch on a C# string is an exact, case-sensitive match, so "authentication.GetUrl"
        /// or a name with extra spaces falls through to the default branch.
        /// </summary>
        internal static SimpleMessage DoAction(string action, NamedStringsMessage namedStringsParams,
                                                    IApiControl apiControl,
                                                    IHostStorage hostStorage,
                                                    IHostLogging hostLogging)
        {
            switch (action)
            {
                case "Authentication.DeleteToken":
                {
                    return DeleteToken(namedStringsParams, apiControl, hostStorage, hostLogging);
                }
                case "Authentication.GetTokenInfo":
                {
                    return GetTokenInfo(namedStringsParams, apiControl, hostStorage, hostLogging);
                }
                case "Authentication.ListTokens":
                {
                    return ListTokens(namedStringsParams, apiControl, hostStorage, hostLogging);
                }
                case "Authentication.GetUrl":
                {
                    return GetUrl(namedStringsParams, apiControl, hostStorage, hostLogging);
                }
                case "Authentication.FetchToken":
                {
                    return FetchToken(namedStringsParams, apiControl, hostStorage, hostLogging);
                }
                default:
                {
                    // The failure text is fixed and does not include the rejected action name, and
                    // nothing is logged here.
                    return new SimpleMessage
                    {
                        Success = false,
                        MessageText = @"Unknown Authentication action",
                    };
                }
            }
        }

        /// <summary>
        /// Reads only Usage, State and Security; unlike the other handlers, it takes no Identity.
        /// </summary>
        private static SimpleMessage GetUrl(NamedStringsMessage namedStringsParams, IApiControl apiControl,
                                            IHostStorage hostStorage,
                                            IHostLogging hostLogging)
        {
            IAuthentication authentication = new Pegasus.HMRCRest.Authentication(hostStorage, hostLogging,
                                                                                 apiControl);
            // The three values are passed in the order Usage, State, Security.
            IResult result = authentication.GetAuthenticationUrl(namedStringsParams["Usage"],
                                                                 namedStringsParams["State"],
                                                                 namedStringsParams["Security"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage GetTokenInfo(NamedStringsMessage namedStringsParams, IApiControl apiControl,
                                                  IHostStorage hostStorage,
                                                  IHostLogging hostLogging)
        {
            IAuthentication authentication = new Pegasus.HMRCRest.Authentication(hostStorage, hostLogging,
                                                                                 apiControl);
            // GetTokenInfo, ListTokens and DeleteToken all pass Identity first and Usage second.
            IResult result = authentication.GetTokenInfo(namedStringsParams["Identity"], namedStringsParams["Usage"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage ListTokens(NamedStringsMessage namedStringsParams, IApiControl apiControl,
                                                IHostStorage hostStorage,
                                                IHostLogging hostLogging)
        {
            IAuthentication authentication = new Pegasus.HMRCRest.Authentication(hostStorage, hostLogging,
                                                                                 apiControl);
            IResult result = authentication.ListTokens(namedStringsParams["Identity"], namedStringsParams["Usage"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage DeleteToken(NamedStringsMessage namedStringsParams, IApiControl apiControl,
                                                 IHostStorage hostStorage,
                                                 IHostLogging hostLogging)
        {
            IAuthentication authentication = new Pegasus.HMRCRest.Authentication(hostStorage, hostLogging,
                                                                                 apiControl);
            IResult result = authentication.DeleteToken(namedStringsParams["Identity"], namedStringsParams["Usage"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage FetchToken(NamedStringsMessage namedStringsParams, IApiControl apiControl,
                                                IHostStorage hostStorage,
                                                IHostLogging hostLogging)
        {
            IAuthentication authentication = new Pegasus.HMRCRest.Authentication(hostStorage, hostLogging,
                                                                                 apiControl);
            // Reads the same State and Security keys that GetUrl reads, plus Identity and Usage,
            // so a caller can send the same State and Security values to both actions.
            IResult result = authentication.FetchToken(namedStringsParams["Identity"], namedStringsParams["Usage"],
                                                       namedStringsParams["State"], namedStringsParams["Security"]);
            return ResultToSimpleMessage(result);
        }

        /// <summary>
        /// Keeps the result's Success flag as it is and packs the rest into one string with no
        /// separator between the letter and the code.
        /// </summary>
        private static SimpleMessage ResultToSimpleMessage(IResult result)
        {
            return new SimpleMessage
            {
                Success = result.Success,
                MessageText = $"{result.ResponseTypeLetter}{result.ResponseCode}={result.Message}",
            };
        }

    }
}
