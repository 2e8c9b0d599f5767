/*
 * Static text helpers for reading and writing line-based settings of the form command = value ;
 * comment. ExtractStatement strips the comment and surrounding blanks, and SplitStatement
 * separates the lower-cased command from its value. The To* methods turn value text into points,
 * colours and times using the invariant culture, so decimal points do not depend on the system
 * locale. HexColor, GetHhmmss and Escape go the other way, turning values back into text. The
 * split helpers match separators without regard to case.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Evtarel.Bvets.Parsing
{
    public class Parser
    {
        public static string AddExtension( string filename, string extension )
        {
            // Only a name with no extension at all gets one appended: "car" with ".x" gives
            // "car.x", while "car.b3d" is returned unchanged.
            if ( Path.HasExtension( filename ) )
                return filename;
            return filename + extension;
        }

        public static string SplitLeft( string text, string separator )
        {
            // Both strings are lower-cased so the separator matches in any case. With no match the
            // whole text comes back, so SplitLeft("Track", "=") gives "Track".
            int index = text.ToLower().IndexOf( separator.ToLower() );
            if ( index == -1 )
                return text;
            return text.Substring( 0, index );
        }

        public static string LastSplitLeft( string text, string separator )
        {
            // Cuts at the last match, so "a\b\c.x" with "\" gives "a\b". With no match the result
            // is empty, not the text.
            int index = text.ToLower().LastIndexOf( separator.ToLower() );
            if ( index == -1 )
                return "";
            return text.Substring( 0, index );
        }

        public static string SplitRight( string text, string separator )
        {
            // With no match the result is empty, so a statement without a delimiter ends up with
            // an empty value.
            int index = text.ToLower().IndexOf( separator.ToLower() );
            if ( index == -1 )
                return "";
            return text.Substring( index + separator.Length );
        }

        public static string LastSplitRight( string text, string separator )
        {
            // Text after the last match, or the whole text when there is none, so "a\b\c.x" with
            // "\" gives "c.x".
            int index = text.ToLower().LastIndexOf( separator.ToLower() );
            if ( index == -1 )
                return text;
            return text.Substring( index + separator.Length );
        }

        public static string ExtractStatement( string s )
        {
            return ExtractStatement( s, ";" );
        }

        public static string ExtractStatement( string s, string comment )
        {
            // Everything from the first comment marker on is dropped, so a ';' inside a value also
            // cuts it off. A null line, the end of a file read with ReadLine, stays null.
            if ( s == null )
                return null;
            return SplitLeft( s, comment ).Trim();
        }

        public static void SplitStatement( string Statement, out string Command, out string Value, string Delimiter )
        {
            // The command is trimmed and lower-cased for comparison, while the value keeps its
            // case and loses only leading blanks. "Curve = 300" gives "curve" and "300".
            Command = SplitLeft( Statement, Delimiter ).TrimEnd().ToLower();
            Value = SplitRight( Statement, Delimiter ).TrimStart();
        }

        public static void SplitStatement( string Statement, out string Command, out string Value )
        {
            SplitStatement( Statement, out Command, out Value, "=" );
        }

        public static int CountString( string text, string value )
        {
            // Starting at minus the length makes the first search begin at 0. Each later search
            // starts after the previous match, so matches do not overlap: "aaaa" with "aa" counts
            // 2.
            int index = -value.Length;
            int count = 0;
            while ( true )
            {
                index = text.IndexOf( value, index + value.Length );
                if ( index == -1 )
                    break;
                count++;
            }
            return count;
        }

        public static Point ToPoint( string str )
        {
            string[] parts = str.Split( ',' );
            // An empty culture name gives the invariant culture, so "1.5" parses the same on every
            // system. Parts after the second are ignored, and fewer than two parts throw.
            CultureInfo culture = new CultureInfo( "" );
            return new Point( int.Parse( parts[0], culture ), int.Parse( parts[1], culture ) );
        }

        public static PointF ToPointF( string str )
        {
            string[] parts = str.Split( ',' );
            CultureInfo culture = new CultureInfo( "" );
            return new PointF( float.Parse( parts[0], culture ), float.Parse( parts[1], culture ) );
        }

        public static string HexColor( Color col )
        {
            // Opaque colours are written as six digits RRGGBB and all others as eight digits
            // AARRGGBB, so red at alpha 128 gives "80FF0000".
            if ( col.A >= 255 )
                return col.R.ToString( "X2" ) + col.G.ToString( "X2" ) + col.B.ToString( "X2" );
            return col.A.ToString( "X2" ) + col.R.ToString( "X2" ) + col.G.ToString( "X2" ) + col.B.ToString( "X2" );
        }

        public static Color ToColor( string str )
        {
            if ( str.Length <= 0 )
                return Color.Black;

            // The comma form is decimal R,G,B or A,R,G,B: "255,0,0" is opaque red and
            // "128,255,0,0" is half-transparent red.
            if ( str.IndexOf( ',' ) >= 0 )
            {
                string[] parts = str.Split( ',' );
                CultureInfo culture = new CultureInfo( "" );
                if ( parts.Length >= 4 )
                    return Color.FromArgb( int.Parse( parts[0], culture ), int.Parse( parts[1], culture ), int.Parse( parts[2], culture ), int.Parse( parts[3], culture ) );
                return Color.FromArgb( int.Parse( parts[0], culture ), int.Parse( parts[1], culture ), int.Parse( parts[2], culture ) );
            }

            string hex = str;
            if ( hex[0] == '#' )
                hex = hex.Substring( 1 );
            uint argb = uint.Parse( hex, NumberStyles.AllowHexSpecifier );
            // A zero alpha byte is read as opaque, so "FF0000" becomes FFFF0000. This also turns
            // an eight-digit value starting with 00 into an opaque colour.
            if ( ( argb & 0xFF000000u ) == 0u )
                argb |= 0xFF000000u;
            // unchecked lets values at or above 0x80000000, which includes every opaque colour,
            // wrap into the signed int that FromArgb takes.
            return Color.FromArgb( unchecked( (int)argb ) );
        }

        public static int ToTime( object arg )
        {
            if ( arg is string )
            {
                string text = (string)arg;
                // Special words map to sentinels: "t" to int.MaxValue, empty text to -1 and "p" to
                // int.MinValue.
                switch ( text.ToLower() )
                {
                    case "t":
                        return int.MaxValue;
                    case "":
                        return -1;
                    case "p":
                        return int.MinValue;
                }
                // Appending ":00" supplies the seconds when only hours and minutes are given, so
                // "10:30" becomes 10:30:00, which is 37800000 ms. When seconds are present, the
                // extra part is left unused.
                text += ":00";
                string[] parts = text.Split( ':' );
                CultureInfo culture = new CultureInfo( "" );
                return int.Parse( parts[0], culture ) * 3600000 + int.Parse( parts[1], culture ) * 60000 + int.Parse( parts[2], culture ) * 1000;
            }
            // Any other argument is a number of seconds, converted to milliseconds and truncated
            // toward zero, so 1.5 gives 1500.
            return (int)( Convert.ToDouble( arg, new CultureInfo( "" ) ) * 1000.0 );
        }

        public static string GetHhmmss( int time )
        {
            // Negative times, including the -1 and int.MinValue sentinels, and the int.MaxValue
            // sentinel have no clock form and give an empty string.
            if ( time < 0 || time == int.MaxValue )
                return string.Empty;
            int rest = time / 1000;
            int seconds = rest % 60;
            rest /= 60;
            int minutes = rest % 60;
            rest /= 60;
            // Hours wrap at 24, so 90000000 ms (25 hours) prints as 01:00:00, while 37815000 ms
            // prints as 10:30:15.
            int hours = rest % 24;
            return string.Format( "{0}:{1}:{2}", hours.ToString( "00" ), minutes.ToString( "00" ), seconds.ToString( "00" ) );
        }

        public static string RemoveQuot( string str )
        {
            int length = str.Length;
            // One pair of quotes is removed only when both ends carry one, so a lone quote or an
            // unquoted string is returned unchanged.
            if ( length >= 2 && str[0] == '"' && str[length - 1] == '"' )
                return str.Substring( 1, length - 2 );
            return str;
        }

        public static string CombinePath( string path1, string path2 )
        {
            // At most one backslash is removed from each side before joining with exactly one, so
            // "a\" and "\b" give "a\b". An empty first part yields a path that starts with a
            // backslash.
            if ( path1.Length >= 1 && path1[path1.Length - 1] == '\\' )
                path1 = path1.Substring( 0, path1.Length - 1 );
            if ( path2.Length >= 1 && path2[0] == '\\' )
                path2 = path2.Substring( 1 );
            return path1 + "\\" + path2;
        }

        public static string Escape( string text )
        {
            // ';' is the default comment marker of ExtractStatement and ',' separates the parts
            // read by ToPoint and ToColor, so escaped text cannot be cut or split by them.
            text = text.Replace( '#', '_' );
            text = text.Replace( ';', '_' );
            text = text.Replace( ',', '_' );
            text = text.Replace( '\'', '_' );
            return text;
        }
    }
}
