namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// RTCP SDES item types (RFC 3550, RFC 8852, RFC 8843).
    /// </summary>
    public enum SdesItemType
    {
        /// <summary>End of the item list.</summary>
        End = 0,
        /// <summary>Canonical end-point identifier (CNAME).</summary>
        CanonicalName = 1,
        /// <summary>User name.</summary>
        Name = 2,
        /// <summary>E-mail address.</summary>
        Email = 3,
        /// <summary>Phone number.</summary>
        Phone = 4,
        /// <summary>Geographic location.</summary>
        Location = 5,
        /// <summary>Application or tool name.</summary>
        Tool = 6,
        /// <summary>Notice/status.</summary>
        Note = 7,
        /// <summary>Private extensions.</summary>
        Private = 8,
        /// <summary>RTP stream identifier.</summary>
        RtpStreamId = 12,
        /// <summary>Repaired RTP stream identifier.</summary>
        RepairedRtpStreamId = 13,
        /// <summary>Media identification.</summary>
        Mid = 15
    }
}
