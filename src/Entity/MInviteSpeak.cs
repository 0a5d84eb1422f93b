/*
 * Serializable set of string fields for an invite-to-speak payload; gslb holds a list of strings
 * and every other field is a single string.
 */
using System;
using System.Collections.Generic;

namespace FenriRo.TeacherLive.LiveSdk.Entity
{
    [Serializable]
    public class MInviteSpeak
    {
        public string appid  { get; set; }
        public string channel  { get; set; }
        public List<string> gslb { get; set; }
        public string nonce  { get; set; }
        public string timestamp  { get; set; }
        public string token  { get; set; }
        public string userid { get; set; }
    }
}
