using System.Collections.ObjectModel;

namespace CalmeFen {
	/// <summary>
	/// Class representing all the <see cref="GameVersionInstaller"/> instances available.
	/// </summary>
	public static class GameVersionInstallers {
		/// <summary>
		/// Installers in this collection MUST have unique ID values.
		/// </summary>
		public static ObservableCollection<GameVersionInstaller> Installers { get; private set; }

		/// <summary>
		/// The collection starts empty; callers add installers and must keep their ID values unique
		/// themselves.
		/// </summary>
		static GameVersionInstallers() {
			Installers = new ObservableCollection<GameVersionInstaller>();
		}
	}
}
