using System.Media;

namespace CommonLibrary
{
    /// <summary>
    /// Jeden zvuk pro celou aplikaci. Open načte soubor hned, takže chybějící soubor vyhodí výjimku
    /// již zde, a ne až při přehrávání.
    /// </summary>
    public static class MySoundPlayer
    {
        private static SoundPlayer player;

        public static void Open(string fileName)
        {
            SoundPlayer newPlayer = new SoundPlayer(fileName);
            newPlayer.Load();
            player = newPlayer;
        }

        public static void Play()
        {
            if (player != null)
                player.Play();
        }

        public static void Close()
        {
            if (player != null)
            {
                player.Stop();
                player.Dispose();
                player = null;
            }
        }
    }
}
