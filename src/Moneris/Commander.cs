/*
 * Plain data holder of ten public string fields describing one command; the class itself has no
 * methods or checks.
 */
using System;

namespace SYSANO.Moneris
{
    public class Commander
    {
        public String transtype;
        public String amount;
        public String tender;
        public String clerkID;
        public String invoice;
        public String upay;
        public String authcode;
        public String enrexref;
        public String dccflg;
        public String seqnum;
    }
}
