/*
 * Carries two host-to-client messages as ZPackages: HudState holds the live run status, and
 * RunScore holds the end-of-run report with one FighterScore row per fighter. Each class pairs a
 * Write that builds a fresh package with a static Read that builds a new object from one. The two
 * must list the same fields in the same order and types, so a field added on one side has to go in
 * at the same place on the other. Null strings and arrays are written as empty, so a read object
 * never holds null in them.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using ValhallaGauntlet;
using ValhallaGauntlet.Bots;
using ValhallaGauntlet.Ui;
using UnityEngine;

namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// What clients see of a run, as sent by the host.
    /// </summary>
    internal sealed class HudState
    {
        public bool Active;
        public int Wave;
        public string Biome = "";
        public RunPhase Phase;
        public float SecondsLeft;
        public int MonstersLeft;
        public int MonstersTotal;
        public int Kills;
        public bool Boss;
        public bool Chained;
        public bool HarpoonNext;
        public string Curses = "";
        public string Bait = "";
        public float SwapSeconds = -1f;
        public bool Paused;
        public int InFight;
        public int Fighters;
        public Difficulty Difficulty = Difficulty.Normal;
        public float NextGroupSeconds = -1f;
        public int Tier;
        public Vector3 Center;
        public int Ready;
        public int ReadyNeeded;
        public int VoteId;
        public string VoteCurse = "";
        public int VoteYes;
        public int VoteEligible;
        public bool CanVote;
        public bool MyVote;
        public int ChallengeReward;
        public int ChallengePicks;
        /// <summary>
        /// Both arrays start empty rather than null, so Steps and the writer can use Length without
        /// a check.
        /// </summary>
        public int[] PerkOffer = new int[0];
        public int[] PerkSteps = new int[0];
        public int PerkPicks;
        public int PerkOfferId;
        public bool PerkBoosted;

        /// <summary>
        /// Uses the perk's enum value as the index; a perk past the end of PerkSteps, which means
        /// every perk when the array is empty, gives 0.
        /// </summary>
        public int Steps(Perk perk) =>
            (int)perk < PerkSteps.Length ? PerkSteps[(int)perk] : 0;

        /// <summary>
        /// The write order is the wire format, not the declaration order: PerkPicks and PerkOfferId
        /// go before the two arrays although they are declared after them. Enums travel as ints,
        /// and Read must follow this sequence exactly.
        /// </summary>
        public ZPackage Write()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Active);
            pkg.Write(Wave);
            pkg.Write(Biome ?? "");
            pkg.Write((int)Phase);
            pkg.Write(SecondsLeft);
            pkg.Write(MonstersLeft);
            pkg.Write(MonstersTotal);
            pkg.Write(Kills);
            pkg.Write(Boss);
            pkg.Write(Chained);
            pkg.Write(HarpoonNext);
            pkg.Write(Curses ?? "");
            pkg.Write(Bait ?? "");
            pkg.Write(SwapSeconds);
            pkg.Write(Paused);
            pkg.Write(InFight);
            pkg.Write(Fighters);
            pkg.Write((int)Difficulty);
            pkg.Write(NextGroupSeconds);
            pkg.Write(Tier);
            pkg.Write(Center);
            pkg.Write(Ready);
            pkg.Write(ReadyNeeded);
            pkg.Write(VoteId);
            pkg.Write(VoteCurse ?? "");
            pkg.Write(VoteYes);
            pkg.Write(VoteEligible);
            pkg.Write(CanVote);
            pkg.Write(MyVote);
            pkg.Write(ChallengeReward);
            pkg.Write(ChallengePicks);
            pkg.Write(PerkPicks);
            pkg.Write(PerkOfferId);
            WriteInts(pkg, PerkOffer);
            WriteInts(pkg, PerkSteps);
            pkg.Write(PerkBoosted);
            return pkg;
        }

        /// <summary>
        /// Reads in two stages: ReadFixed covers everything through ChallengeReward, then this
        /// method reads the remaining fields in the sequence Write used. A writer with a different
        /// field list misaligns every value after the first difference.
        /// </summary>
        public static HudState Read(ZPackage pkg)
        {
            HudState state = ReadFixed(pkg);
            state.ChallengePicks = pkg.ReadInt();
            state.PerkPicks = pkg.ReadInt();
            state.PerkOfferId = pkg.ReadInt();
            state.PerkOffer = ReadInts(pkg);
            state.PerkSteps = ReadInts(pkg);
            state.PerkBoosted = pkg.ReadBool();
            return state;
        }

        private static void WriteInts(ZPackage pkg, int[] values)
        {
            // A null array goes out as length 0, which the reader turns into an empty array.
            values ??= new int[0];
            pkg.Write(values.Length);
            foreach (int value in values)
            {
                pkg.Write(value);
            }
        }

        private static int[] ReadInts(ZPackage pkg)
        {
            // At most 64 values are read.
            int count = Mathf.Clamp(pkg.ReadInt(), 0, 64);
            // A negative length clamps to 0 and gives an empty array.
            int[] values = new int[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = pkg.ReadInt();
            }
            return values;
        }

        /// <summary>
        /// Object initializer assignments run top to bottom, so the reads happen in the listed
        /// order, which must match Write field for field up to ChallengeReward.
        /// </summary>
        private static HudState ReadFixed(ZPackage pkg) => new HudState
        {
            Active = pkg.ReadBool(),
            Wave = pkg.ReadInt(),
            Biome = pkg.ReadString(),
            Phase = (RunPhase)pkg.ReadInt(),
            SecondsLeft = pkg.ReadSingle(),
            MonstersLeft = pkg.ReadInt(),
            MonstersTotal = pkg.ReadInt(),
            Kills = pkg.ReadInt(),
            Boss = pkg.ReadBool(),
            Chained = pkg.ReadBool(),
            HarpoonNext = pkg.ReadBool(),
            Curses = pkg.ReadString(),
            Bait = pkg.ReadString(),
            SwapSeconds = pkg.ReadSingle(),
            Paused = pkg.ReadBool(),
            InFight = pkg.ReadInt(),
            Fighters = pkg.ReadInt(),
            Difficulty = (Difficulty)pkg.ReadInt(),
            NextGroupSeconds = pkg.ReadSingle(),
            Tier = pkg.ReadInt(),
            Center = pkg.ReadVector3(),
            Ready = pkg.ReadInt(),
            ReadyNeeded = pkg.ReadInt(),
            VoteId = pkg.ReadInt(),
            VoteCurse = pkg.ReadString(),
            VoteYes = pkg.ReadInt(),
            VoteEligible = pkg.ReadInt(),
            CanVote = pkg.ReadBool(),
            MyVote = pkg.ReadBool(),
            ChallengeReward = pkg.ReadInt(),
        };
    }

    /// <summary>
    /// One player's row on the end-of-run scoreboard.
    /// </summary>
    internal sealed class FighterScore
    {
        public string Name = "";
        public bool Bot;
        public int Kills;
        /// <summary>
        /// Lines prints this rounded to a whole number.
        /// </summary>
        public float Damage;
        public int Deaths;
    }

    /// <summary>
    /// The end-of-run report: how far the fighters got, and who was here.
    /// </summary>
    internal sealed class RunScore
    {
        public string Headline = "";
        public Difficulty Difficulty = Difficulty.Normal;
        public int Wave;
        public int WavesBeaten;
        public int BestWave;
        public string BestBy = "";
        public bool NewBest;
        public string Note = "";
        public float Seconds;
        public int Kills;
        /// <summary>
        /// This list is filled in place; Read adds rows to it instead of replacing it.
        /// </summary>
        public readonly List<FighterScore> Fighters = new List<FighterScore>();

        /// <summary>
        /// Writes the fixed fields, then the fighter count, then five fields per fighter in that
        /// order.
        /// </summary>
        public ZPackage Write()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Headline ?? "");
            pkg.Write((int)Difficulty);
            pkg.Write(Wave);
            pkg.Write(WavesBeaten);
            pkg.Write(BestWave);
            pkg.Write(BestBy ?? "");
            pkg.Write(NewBest);
            pkg.Write(Note ?? "");
            pkg.Write(Seconds);
            pkg.Write(Kills);
            pkg.Write(Fighters.Count);
            foreach (FighterScore f in Fighters)
            {
                pkg.Write(f.Name ?? "");
                pkg.Write(f.Bot);
                pkg.Write(f.Kills);
                pkg.Write(f.Damage);
                pkg.Write(f.Deaths);
            }
            return pkg;
        }

        public static RunScore Read(ZPackage pkg)
        {
            RunScore score = new RunScore
            {
                Headline = pkg.ReadString(),
                Difficulty = (Difficulty)pkg.ReadInt(),
                Wave = pkg.ReadInt(),
                WavesBeaten = pkg.ReadInt(),
                BestWave = pkg.ReadInt(),
                BestBy = pkg.ReadString(),
                NewBest = pkg.ReadBool(),
                Note = pkg.ReadString(),
                Seconds = pkg.ReadSingle(),
                Kills = pkg.ReadInt(),
            };
            // The count tells Read how many five-field rows follow; zero leaves Fighters empty.
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                score.Fighters.Add(new FighterScore
                {
                    Name = pkg.ReadString(),
                    Bot = pkg.ReadBool(),
                    Kills = pkg.ReadInt(),
                    Damage = pkg.ReadSingle(),
                    Deaths = pkg.ReadInt(),
                });
            }
            return score;
        }

        // Difficulty is part of the score, and of "best": a best line off Normal
        // says which mode it was set on.
        public IEnumerable<string> Lines()
        {
            // With Headline "Run over." on Normal, 4 waves beaten, 37 kills and 125.7 seconds, the
            // first line is "Run over. Waves beaten: 4. Kills: 37. Time: 2:05."; on another
            // difficulty, its name and a full stop follow the headline.
            bool normal = Difficulty == Difficulty.Normal;
            string mode = normal ? "" : " on " + Difficulty;
            yield return $"{Headline} {(normal ? "" : Difficulty + ". ")}Waves beaten: {WavesBeaten}. Kills: {Kills}. Time: {Clock(Seconds)}.";
            // A new best takes precedence. With neither a new best nor a stored one (BestWave 0),
            // no best line appears, and BestBy is printed only for an older record.
            if (NewBest)
            {
                yield return $"New best for this arena{mode}: wave {BestWave}!";
            }
            else if (BestWave > 0)
            {
                yield return $"This arena's best{mode}: wave {BestWave} ({BestBy}).";
            }
            if (!string.IsNullOrEmpty(Note))
            {
                yield return Note;
            }
            // Each row is indented two spaces and shows damage without decimals, so 152.6 prints
            // as 153.
            foreach (FighterScore f in Fighters)
            {
                yield return $"  {f.Name}: {f.Kills} kills, {f.Damage:0} damage, {f.Deaths} death(s)";
            }
        }

        /// <summary>
        /// Clamps negative times to zero and drops fractions, then uses m:ss under an hour and
        /// h:mm:ss from an hour on: 125.7 gives 2:05 and 3725 gives 1:02:05.
        /// </summary>
        public static string Clock(float seconds)
        {
            int s = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
        }
    }
}
