/*
 * Maps five action names onto calls of an IMtdVat object and turns each call's result into a
 * SimpleMessage. DoAction picks the handler. Each handler builds a new MtdVat over the storage,
 * logging and control objects it receives, reads its arguments from the named parameters by key,
 * makes one call and passes the result to ResultToSimpleMessage. No state is held between actions.
 */
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.Scheduler.Commands.MtdVat
{
    static class MtdVatCallers
    {
        internal static SimpleMessage DoAction(string action, NamedStringsMessage namedStringsParams, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            // Names are compared exactly and case-sensitively. Any other name returns Success =
            // false with a fixed text instead of throwing.
            switch (action)
            {
                case "MtdVat.GetObligations":
                    return GetObligations(namedStringsParams, apiControl, hostStorage, hostLogging);
                case "MtdVat.SubmitReturn":
                    return SubmitReturn(namedStringsParams, apiControl, hostStorage, hostLogging);
                case "MtdVat.GetReturn":
                    return GetReturn(namedStringsParams, apiControl, hostStorage, hostLogging);
                case "MtdVat.GetLiabilities":
                    return GetLiabilities(namedStringsParams, apiControl, hostStorage, hostLogging);
                case "MtdVat.GetPayments":
                    return GetPayments(namedStringsParams, apiControl, hostStorage, hostLogging);
                default:
                    return new SimpleMessage
                    {
                        Success = false,
                        MessageText = "Unknown MtdVat action"
                    };
            }
        }

        private static SimpleMessage GetObligations(NamedStringsMessage namedStringsParams, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            IMtdVat mtd = new HMRCRest.MtdVat(hostStorage, hostLogging, apiControl);
            // Reads Identity, VRN, DateFrom and DateTo. The fifth argument is always passed as
            // null here.
            var result = mtd.GetObligations(namedStringsParams["Identity"], namedStringsParams["VRN"], namedStringsParams["DateFrom"], namedStringsParams["DateTo"], null);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage GetReturn(NamedStringsMessage namedStringsParams, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            IMtdVat mtd = new HMRCRest.MtdVat(hostStorage, hostLogging, apiControl);
            // Picks a single return by PeriodKey rather than by a date range.
            var result = mtd.GetReturn(namedStringsParams["Identity"], namedStringsParams["VRN"], namedStringsParams["PeriodKey"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage GetLiabilities(NamedStringsMessage namedStringsParams, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            IMtdVat mtd = new HMRCRest.MtdVat(hostStorage, hostLogging, apiControl);
            // Liabilities and payments take the same four parameters as obligations but no fifth
            // argument.
            var result = mtd.GetLiabilities(namedStringsParams["Identity"], namedStringsParams["VRN"], namedStringsParams["DateFrom"], namedStringsParams["DateTo"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage GetPayments(NamedStringsMessage namedStringsParams, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            IMtdVat mtd = new HMRCRest.MtdVat(hostStorage, hostLogging, apiControl);
            var result = mtd.GetPayments(namedStringsParams["Identity"], namedStringsParams["VRN"], namedStringsParams["DateFrom"], namedStringsParams["DateTo"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage SubmitReturn(NamedStringsMessage namedStringsParams, IApiControl apiControl, IHostStorage hostStorage, IHostLogging hostLogging)
        {
            IMtdVat mtd = new HMRCRest.MtdVat(hostStorage, hostLogging, apiControl);
            // The return body comes from the Content parameter and is passed on as it stands.
            var result = mtd.SubmitReturn(namedStringsParams["Identity"], namedStringsParams["VRN"], namedStringsParams["Content"]);
            return ResultToSimpleMessage(result);
        }

        private static SimpleMessage ResultToSimpleMessage(IResult result)
        {
            // Uses the same format as DpsCallers.ParseCallResult: letter "S", code 200 and message
            // "OK" give "S200=OK". Success is copied as is.
            return new SimpleMessage { Success = result.Success, MessageText = string.Format("{0}{1}={2}", result.ResponseTypeLetter, result.ResponseCode, result.Message) };
        }
    }
}
