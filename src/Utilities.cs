/*
 * Provides string helpers that strip quotes or a chosen character, and converts between ints and
 * upper-case hex text by hand, one nibble at a time. ToHex builds its text digit by digit with
 * GetHex, and FromHexToInt reads text character by character with GetNibble.
 */
using System;
using System.Windows.Forms;

namespace ComDownloader
{
    class Utilities
    {
        public enum DownloadType
            {
            FireDirector,
            SQ3
            }
        
        public static string RemoveQuotes ( string str)
        {
            // At most one quote is removed from each end; a lone quote becomes empty after the
            // first step, so the second step leaves it as it is.
            if (str.StartsWith("\""))
                {
                str = str.Substring(1);
                }
            if (str.EndsWith("\""))
                {
                str = str.Substring(0, str.Length - 1);
                }
            return str;
        }
        private string GetHex ( int nibble )
        {
            if ( nibble < 10 )return nibble.ToString();
            if ( nibble == 10 )return "A";
            if ( nibble == 11 )return "B";
            if ( nibble == 12 )return "C";
            if ( nibble == 13 )return "D";
            if ( nibble == 14 )return "E";
            if ( nibble == 15 )return "F";
            // Values outside 0 to 15 give an empty string.
            return "";
        }
        private int GetNibble ( string ch )
        {
            // Lower-casing lets A–F and a–f map alike; any other text, including a multi-character
            // string, gives 0.
            ch = ch.ToLower ( );
            if ( ch == "0" ) return 0;
            if ( ch == "1" ) return 1;
            if ( ch == "2" ) return 2;
            if ( ch == "3" ) return 3;
            if ( ch == "4" ) return 4;
            if ( ch == "5" ) return 5;
            if ( ch == "6" ) return 6;
            if ( ch == "7" ) return 7;
            if ( ch == "8" ) return 8;
            if ( ch == "9" ) return 9;
            if ( ch == "a" ) return 10;
            if ( ch == "b" ) return 11;
            if ( ch == "c" ) return 12;
            if ( ch == "d" ) return 13;
            if ( ch == "e" ) return 14;
            if ( ch == "f" ) return 15;
            return 0;
        }
        private string ToHex ( int value , int padding )
        {
            string output = "";
            // The do-while emits at least one digit, so 0 gives 0. Example: ToHex(255, 4) builds
            // FF and then pads it to 00FF; padding never shortens a longer result.
            do
                {
                int n = value & 0x0f;
                output = GetHex ( n ) + output;
                value /= 16;
                }
            while ( value > 0 );

            while ( output.Length < padding )
                output = "0" + output;

            return output;
        }
        private int FromHexToInt(string val)
            {
            int retval = 0;

            // Example: 1A gives 1*16 + 10 = 26. Unrecognised characters count as 0, so 1G gives
            // 16.
            for (int i = 0; i < val.Length; i++)
                retval = (retval * 16) + GetNibble ( val.Substring ( i , 1 ) );
            return retval;
            }
            
            
        private string RemoveSpaces ( string str )
        {
            return RemoveCharacter ( str , " " );
        }
        private string RemoveCharacter ( string str , string ch )
        {
            string output = "";
            for ( int i = 0 ; i < str.Length ; i++ )
            {
                // Each one-character substring is tested with StartsWith, so a multi-character ch
                // removes nothing and an empty ch removes every character.
                if ( !str.Substring ( i , 1 ).StartsWith ( ch ) )
                    {
                    output += str[ i ];
                    }

            }
            return output;
        }
        
    }
}
