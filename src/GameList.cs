using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace CalmeFen
{
    public class GameList
    {
        public delegate void GameListUpdatedHandler();
        public event GameListUpdatedHandler GameListUpdatedEvent;

        /// <summary>
        /// List of all games
        /// </summary>
        private ObservableCollection<Game> m_games = new ObservableCollection<Game>();
        public ObservableCollection<Game> Games
        {
            get { return m_games; }
            // The event fires only when the whole collection is replaced, not when single games
            // are added or removed.
            private set { m_games = value; if (GameListUpdatedEvent != null) GameListUpdatedEvent(); }
        }

        /// <summary>
        /// Initializes the game list from the given XML document
        /// </summary>
        public GameList(XmlDocument xml)
        {
            // The event cannot fire here, since no handler can subscribe before the constructor
            // returns.
            ReadGamesXML(xml);
        }

        /// <summary>
        /// Finds and returns a Game from the list with the specified ID, or null otherwise
        /// </summary>
        public Game FindGame(string id)
        {
            // Linear scan with an exact, case-sensitive ID match; the first match wins if IDs
            // repeat.
            foreach (var game in Games)
                if (game.ID == id)
                    return game;
            return null;
        }

        /// <summary>
        /// Finds and returns a GameVersion from the list with the specified version, or null otherwise
        /// </summary>
        public GameVersion FindGameVersion(string id, Version version)
        {
            var game = FindGame(id);
            if (game != null)
                return game.GetVersion(version);
            // Null when the game ID is unknown, so callers cannot tell a missing game from a
            // missing version.
            return null;
        }

        /// <summary>
        /// Reads through the XML document to get list of games
        /// </summary>
        private void ReadGamesXML(XmlDocument xml)
        {
            var games = new ObservableCollection<Game>();

            // Create games
            var gamenodes = xml.SelectNodes("/BELDEVIA_Games/Game");
            foreach (XmlNode gamenode in gamenodes)
            {
                // A Game node without an id or name attribute throws NullReferenceException and
                // aborts the whole read.
                string id = gamenode.Attributes["id"].Value;
                string name = gamenode.Attributes["name"].Value;
                games.Add(new Game(id, name, gamenode));
            }

            // Assigned once after the loop so listeners see one complete list instead of a partial
            // one.
            Games = games;
        }
    }
}
