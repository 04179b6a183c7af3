/*
 * Loads each sound effect from wave data embedded in the assembly and exposes one ready
 * SoundPlayer per effect for the game to play.
 */
using System;
using System.Media;
using System.Reflection;
using System.IO;

namespace PsiKeepers
{
    public class Sounds
    {
        public SoundPlayer sound_click;
        public SoundPlayer sound_misclick;
        public SoundPlayer sound_expl1;
        public SoundPlayer sound_expl2;
        public SoundPlayer sound_expl3;
        public SoundPlayer sound_expl4;
        public SoundPlayer sound_under_control;

        public Sounds()
        {
            sound_click        = NewPlayer("click.wav");
            sound_misclick     = NewPlayer("misclick.wav");
            sound_expl1        = NewPlayer("expl1.wav");
            sound_expl2        = NewPlayer("expl2.wav");
            sound_expl3        = NewPlayer("expl3.wav");
            sound_expl4        = NewPlayer("expl4.wav");
            sound_under_control = NewPlayer("under_control.wav");
        }

        SoundPlayer NewPlayer(String fname)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // The resource name is the namespace and folder prefix plus the file name; an unknown
            // name gives a null stream.
            using (Stream stream = _assembly.GetManifestResourceStream("PsiKeepers.Sounds." + fname))
            {
                SoundPlayer player = new SoundPlayer(stream);
                // Load reads the data while the stream is still open, before the using block
                // disposes it.
                player.Load();
                return player;
            }
        }
    }
}
