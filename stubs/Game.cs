// Stand-in for the Neotrie game build, which is not available here. stubs/update-server compiles it
// with mcs as an x64 image named like the game's entry point, so the launcher's package checks pass
// and Play has something to start. It only shows the folder it runs from.
using System;
using System.Windows.Forms;

static class Game
{
    static void Main()
    {
        MessageBox.Show("Neotrie stand-in game running from:\n" + Environment.CurrentDirectory, "Neotrie");
    }
}
