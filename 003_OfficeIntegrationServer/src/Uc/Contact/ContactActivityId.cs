namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    /// Activity identifiers reported to Office. Their spelling and case are mixed: some are
    /// PascalCase, others hyphenated lower case. Values must match exactly what the consumer
    /// expects.
    /// </summary>
    public static class ContactActivityId
    {
        //Free
        public static readonly string Free = "Free";
        
        //Busy
        public static readonly string Busy = "Busy";
        
        //On the phone
        public static readonly string InACall = "on-the-phone";
        
        //In a meeting
        public static readonly string InAMeeting = "in-a-meeting";

        //In a conference call
        public static readonly string InAConferenceCall = "in-a-conference";
        
        //Presenting
        public static readonly string Presenting = "in-presentation";
        
        //Do not disturb
        public static readonly string DoNotDisturb = "DoNotDisturb";
        
        //Be right back
        public static readonly string BeRightBack = "BeRightBack";
        
        //Inactive
        public static readonly string Inactive = "Inactive";
        
        //Away
        public static readonly string Away = "Away";
        
        //Out of office
        public static readonly string OutOfOffice = "out-of-office";
        
        //Urgent interruptions only
        public static readonly string UrgentInterruptionsOnly = "urgent-interruptions-only";
        
        //Off work
        public static readonly string OffWork = "off-work";

        /// <summary>
        /// Offline has no display comment like the others. Its value follows the PascalCase style.
        /// </summary>
        public static readonly string Offline = "Offline";
    }
}
