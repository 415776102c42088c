/*
 * Plain data holder of four settable strings describing an error: code, key, technical detail,
 * message.
 */
namespace Cyvelio.Licensing
{
    using System;

    class AuthDecisionFailed
    {
        public String GM_errorCode { get; set; }
        public String GM_errorKey { get; set; }
        public String GM_errorTechnical { get; set; }
        public String GM_errorMessage { get; set; }
    }
}
