/*
 * Routes a scheduler action name to one of two calls on a PayeDps object and turns the call's
 * result into a SimpleMessage. DoAction picks the handler by its exact action string. Each handler
 * reads six named strings from the parameters, trims them, builds a new PayeDps over the storage,
 * logging and control objects it was given, and passes the result to ParseCallResult. Nothing is
 * kept between calls, so each action gets its own PayeDps instance.
 */
using System;
using Pegasus.Scheduler.EF;
using Pegasus.HMRCXmlInterfaces;

namespace Pegasus.Scheduler.Commands.Dps
{
    static class DpsCallers
    {
        internal static SimpleMessage DoAction(string action, NamedStringsMessage namedStringsParams, IApiControl apiControlDps, IHostStorage hostStorageDps, IHostLogging hostLoggingDps)
        {
            // The match is an exact, case-sensitive string compare, so "dps.query" falls to the
            // default branch and returns Success = false instead of throwing.
            switch (action)
            {
                case "Dps.Query":
                    return DoQuery(namedStringsParams, apiControlDps, hostStorageDps, hostLoggingDps);
                case "Dps.Retrieve":
                    return DoRetrieve(namedStringsParams, apiControlDps, hostStorageDps, hostLoggingDps);
                default:
                    return new SimpleMessage
                    {
                        Success = false,
                        MessageText = "Unknown Dps action"
                    };
            }
        }

        private static SimpleMessage DoQuery(NamedStringsMessage parameters, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            // Each of the six values is trimmed before it reaches the query, so " 123 " is sent as
            // "123".
            var identity = parameters.GetItem("Identity").Trim();

            var password = parameters.GetItem("Password").Trim();
            var entity = parameters.GetItem("Entity").Trim();
            var dataType = parameters.GetItem("DataType").Trim();
            var fromIndex = parameters.GetItem("FromIndex").Trim();
            var fromDate = parameters.GetItem("FromDate").Trim();

            IPayeDps dps = new HMRCXml.PayeDps(hostStorage, hostLogging, apiControl);
            var result = dps.DpsQuery(identity, password, entity, dataType, fromIndex, fromDate);
            return ParseCallResult(result);
        }

        /// <summary>
        /// Takes the same six trimmed parameters as DoQuery and differs only in calling
        /// DpsRetrieve.
        /// </summary>
        private static SimpleMessage DoRetrieve(NamedStringsMessage parameters, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            var identity = parameters.GetItem("Identity").Trim();
            var password = parameters.GetItem("Password").Trim();
            var entity = parameters.GetItem("Entity").Trim();
            var dataType = parameters.GetItem("DataType").Trim();
            var fromIndex = parameters.GetItem("FromIndex").Trim();
            var fromDate = parameters.GetItem("FromDate").Trim();

            IPayeDps dps = new HMRCXml.PayeDps(hostStorage, hostLogging, apiControl);
            var result = dps.DpsRetrieve(identity, password, entity, dataType, fromIndex, fromDate);
            return ParseCallResult(result);
        }

        /// <summary>
        /// Packs letter, code and message into one text: letter "E", code 404 and message "Not
        /// found" give "E404=Not found". Success is copied unchanged.
        /// </summary>
        private static SimpleMessage ParseCallResult(IResult result)
        {
            return new SimpleMessage { Success = result.Success, MessageText = string.Format("{0}{1}={2}", result.ResponseTypeLetter, result.ResponseCode, result.Message) };
        }
    }
}
