/*
 * Declares a parameterless exception type, derived from ApplicationException, that carries no
 * message of its own.
 */
using System;

namespace gov.compass.broker.client
{
    public class CoMPASSNotInstalledException : ApplicationException
    {
        public CoMPASSNotInstalledException(){}
    }
}
