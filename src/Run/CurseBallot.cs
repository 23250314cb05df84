/*
 * Tallies one curse vote at a time: Begin opens a numbered ballot with its voters, Vote records or
 * withdraws an eligible voter's yes, Refresh changes the electorate mid-vote, and Close reports
 * whether a strict majority said yes.
 */
using System.Collections.Generic;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// The tally of one curse vote: who may vote, and who has said yes. A strict majority of
    /// those eligible buys the curse; exactly half does not.
    /// </summary>
    internal sealed class CurseBallot
    {
        private readonly HashSet<long> eligible = new HashSet<long>();
        private readonly HashSet<long> yes = new HashSet<long>();

        public int Id { get; private set; }

        public bool Open { get; private set; }

        public int EligibleCount => eligible.Count;

        public int YesCount => yes.Count;

        /// <summary>
        /// Integer division makes exactly half fall short: with 4 eligible, 4 / 2 is 2, so 3 yes
        /// votes are needed; with 5, 3 also carry. An empty electorate never carries.
        /// </summary>
        public bool HasMajority => eligible.Count > 0 && yes.Count > eligible.Count / 2;

        public bool CanVote(long voter) => Open && eligible.Contains(voter);

        public bool IsYes(long voter) => yes.Contains(voter);

        public void Begin(int id, IEnumerable<long> voters)
        {
            Clear();
            Id = id;
            Open = true;
            Refresh(voters);
        }

        /// <summary>
        /// Replaces who may vote; a yes from anyone no longer eligible is dropped.
        /// </summary>
        public void Refresh(IEnumerable<long> voters)
        {
            if (!Open) return;
            eligible.Clear();
            eligible.UnionWith(voters);
            // Intersecting afterwards keeps yes a subset of eligible, so YesCount never counts
            // someone who can no longer vote.
            yes.IntersectWith(eligible);
        }

        public bool Vote(int id, long voter, bool accept)
        {
            // A vote carrying another ballot's id is refused, as is any vote once the ballot is
            // closed.
            if (id != Id || !CanVote(voter)) return false;
            if (accept) yes.Add(voter);
            else yes.Remove(voter);
            return true;
        }

        /// <summary>
        /// Closes an open vote and tells whether it carried.
        /// </summary>
        public bool Close()
        {
            if (!Open) return false;
            bool carried = HasMajority;
            Open = false;
            return carried;
        }

        public void Clear()
        {
            Id = 0;
            Open = false;
            eligible.Clear();
            yes.Clear();
        }
    }
}
