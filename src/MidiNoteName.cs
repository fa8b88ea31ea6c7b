using System;

namespace BriroFen
{
    public static class MidiNoteName
    {
        private static string[] sNoteName = new string[12]{ "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        public static int GetNoteNumber(string sNoteName)
        {
            int iNote;
            string workVar;
            int iOctave = 0;
            int iLen = 1;
            if (sNoteName == null)
            {
                return -1;
            }
            try
            {
                workVar = sNoteName.ToUpperInvariant().Replace(" ", "");
                switch (workVar[0])
                {
                    case 'C':
                        iNote = 24;
                        break;
                    case 'D':
                        iNote = 26;
                        break;
                    case 'E':
                        iNote = 28;
                        break;
                    case 'F':
                        iNote = 29;
                        break;
                    case 'G':
                        iNote = 31;
                        break;
                    case 'A':
                        iNote = 33;
                        break;
                    case 'B':
                        iNote = 35;
                        break;
                    default:
                        return -1;
                }
                if (workVar.Length > 1)
                {
                    if (workVar[1] == '#')
                    {
                        iNote++;
                        iLen = 2;
                    }
                    else if (workVar[1] == 'B')
                    {
                        iNote--;
                        iLen = 2;
                    }
                    else
                    {
                        iLen = 1;
                    }
                }
                if (iLen >= workVar.Length)
                    iOctave = 0;
                else if (!int.TryParse(workVar.Substring(iLen), out iOctave))
                    return -1;
                iNote += iOctave * 12;
                if (iNote < 0 || iNote > 127)
                    iNote = -1;
                return iNote;
            }
            catch
            {
                return -1;
            }
        }
        public static string GetNoteName(int iNote)
        {
            int iOctave;
            if (iNote < 0 || iNote > 127)
                return "";
            iOctave = (iNote-24) / 12;
            if (iNote < 24 && iNote % 12 != 0)
                iOctave--;
            return sNoteName[iNote % 12] + iOctave.ToString();
        }
    }
}
