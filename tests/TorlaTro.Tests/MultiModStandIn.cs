using System.Collections.Generic;
using System.IO;
using GTA;
using GTA.Native;

namespace TorlaTro.Tests
{
    // A stand-in NIB mod for MultiModAdapter: a suit catalog read from scripts/StandInSuits/*.ini, an
    // activation that puts the player in the suit's model (a suit named "refused" is ignored), a removal
    // that gives the original model back where the suit still holds the kept ped, a menu to open, and a
    // toggle power on the player's own ped.
    public class StandInMod : Script
    {
        public sealed class Catalog
        {
            /// <summary>
            /// This is static and set only when no suit is active, so switching suits keeps the
            /// first original model.
            /// </summary>
            public static Model Restore;
            public List<Suit> Suits = new List<Suit>();

            public sealed class Suit
            {
                public string Path;
                public Ped Kept;
            }
        }

        public sealed class Controller
        {
            public Ped Ped;
            public Catalog.Suit Suit;
            public bool Player;
        }

        public sealed class Wrapper
        {
            public Controller Controller;
        }

        public sealed class Menu
        {
            public bool Visible;

            public void Show(Menu previous)
            {
                Visible = true;
            }
        }

        public Catalog Container;
        public Catalog.Suit Active;
        public Controller Runtime;
        public Menu Root;
        public Wrapper Power;

        public void Initialize()
        {
            Container = new Catalog();
            // This path is relative to the process's working directory; suits are stored with full
            // paths.
            foreach (string file in Directory.GetFiles(Path.Combine("scripts", "StandInSuits"), "*.ini"))
                Container.Suits.Add(new Catalog.Suit { Path = Path.GetFullPath(file) });
            Root = new Menu();
        }

        public void Activate(Catalog.Suit suit)
        {
            if (suit == null)
            {
                // A null suit means removal; if Kept was cleared the model is left as it is, and
                // the ped stays.
                if (Active != null && Active.Kept != null) SetModel(Catalog.Restore.Hash);
                Active = null;
                Runtime = null;
                return;
            }
            // Nothing changes at all, not even Active.
            if (suit.Path.Contains("refused")) return;
            if (Active == null) Catalog.Restore = Game.Player.Character.Model;
            // Find returns null when no line starts with "model=", and Substring then throws.
            // "model=player_one" minus its 6 characters gives "player_one".
            string line = System.Array.Find(File.ReadAllLines(suit.Path), l => l.StartsWith("model="));
            SetModel(new Model(line.Substring(6)).Hash);
            suit.Kept = Game.Player.Character;
            Active = suit;
            Runtime = new Controller { Ped = Game.Player.Character, Suit = suit };
        }

        // The toggle power: on gives the player's own ped a power controller, off clears its player flag.
        public void Toggle()
        {
            // Off only clears the flag; on builds a new wrapper and controller on the player's
            // current ped.
            if (Power != null && Power.Controller.Player) Power.Controller.Player = false;
            else Power = new Wrapper { Controller = new Controller { Ped = Game.Player.Character, Player = true } };
        }

        private static void SetModel(int hash)
        {
            // The model is requested and set in the same call, with no wait for it to load.
            Function.Call(Hash.REQUEST_MODEL, hash);
            Function.Call(Hash.SET_PLAYER_MODEL, Game.Player, hash);
        }
    }
}
