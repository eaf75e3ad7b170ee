/*
 * Represents the ICE remote-candidates attribute as a list of RemoteCandidate entries. The list is
 * parsed from and written to one space-separated string of consecutive triples.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sdp.Ice
{
    public class RemoteCandidatesAttribute : Attribute
    {
        public RemoteCandidate[] Candidates { get; private set; }

        /// <summary>
        /// Shared setup for both creation paths. FromAttributeValue uses it directly and fills
        /// Candidates afterwards without the null check.
        /// </summary>
        private RemoteCandidatesAttribute()
        {
            AttributeType = AttributeType.IceRemoteCandidatesAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        public RemoteCandidatesAttribute(RemoteCandidate[] candidates) : this()
        {
            if (candidates == null)
            {
                throw new Exception("candidates cannot be null.");
            }

            Candidates = candidates;
        }

        public static RemoteCandidatesAttribute FromAttributeValue(string value)
        {
            RemoteCandidatesAttribute result = new RemoteCandidatesAttribute();
            var split = value.Split(' ');

            List<RemoteCandidate> candidates = new List<RemoteCandidate>();
            // Tokens are grouped three at a time, so six tokens yield two candidates. Each group
            // is rejoined into its own string and handed to RemoteCandidate.Parse.
            for (int i = 0; i < split.Length; i += 3)
            {
                candidates.Add(RemoteCandidate.Parse(string.Join(" ", StringAssistant.SubArray(split, i, 3))));
            }

            result.Candidates = candidates.ToArray();

            return result;
        }

        protected override string GetAttributeValue()
        {
            var parts = new string[Candidates.Length];

            for (int i = 0; i < Candidates.Length; i++)
            {
                parts[i] = Candidates[i].ToString();
            }

            // Joining with single spaces reproduces the triple layout that FromAttributeValue
            // reads. An empty array gives an empty string.
            return string.Join(" ", parts);
        }
    }
}
