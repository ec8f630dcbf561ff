/*
 * Represents a version of up to four numeric parts: major and minor are always set, while revision
 * and subrevision are optional. Of parses strict dotted text. From takes the text after the last
 * splitter, reads whatever digit runs it contains and keeps that text for display. CompareTo
 * orders versions numerically, treating a missing revision or subrevision as zero, and ToString
 * prints the kept text or rebuilds the dotted form.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalveRen.Models
{
    /// <summary>
    /// バージョン情報クラス
    /// </summary>
    public class Version : IComparable
    {
        /// <summary>  
        /// 主バージョン
        /// </summary>  
        public int Major { get; set; }
 
        /// <summary>  
        /// 副バージョン
        /// </summary>  
        public int Minor { get; set; }
 
        /// <summary>  
        /// リビジョン 
        /// </summary>  
        public int? Revision { get; }
 
        /// <summary>  
        /// サブリビジョン
        /// </summary>   
        public int? SubRevision { get; }
        
        /// <summary>  
        /// コンストラクタ  
        /// </summary>  
        /// <param name="major">主バージョン</param>  
        /// <param name="minor">副バージョン</param>
        /// <param name="revision">リビジョン</param>  
        public Version( int major, int minor, int? revision )
        {
            Major    = major;
            Minor    = minor;
            Revision = revision;
        }
 
        /// <summary>  
        /// コンストラクタ  
        /// </summary>  
        /// <param name="major">主バージョン</param>  
        /// <param name="minor">副バージョン</param>
        /// <param name="revision">リビジョン</param>   
        /// <param name="subRevision">リビジョン詳細</param>  
        public Version( int major, int minor, int? revision, int? subRevision ) : this(major, minor, revision)
        {
            SubRevision = subRevision;
        }

        /// <summary>
        /// Each run of at most nine ASCII digits becomes one part, so int.Parse cannot overflow and
        /// longer runs are split into chunks; for example, "v1.2b3" gives 1, 2 and 3.
        /// </summary>
        private Version(string st)
        {
            VersionString = st;
            // The numbers in the text order it, e.g. "0102a" after "0100a".
            var numbers = Regex.Matches(st, "[0-9]{1,9}").Cast<Match>().Select(m => int.Parse(m.Value)).ToList();
            // Missing parts fall back to 0 for major and minor, and to null for revision and
            // subrevision.
            Major = numbers.ElementAtOrDefault(0);
            Minor = numbers.ElementAtOrDefault(1);
            Revision = numbers.Count > 2 ? numbers[2] : (int?)null;
            SubRevision = numbers.Count > 3 ? numbers[3] : (int?)null;
        }
        public static Version Of(string str)
        {
            if( str == null ){
                return null;
            }
            var strs = str.Split(new char[]{'.'});
            // Only two to four dot-separated parts are accepted, so "1" and "1.2.3.4.5" both
            // return null.
            if( strs.Length < 2 || 4 < strs.Length )
            {
                return null;
            }
            int major = 0;
            if ( !int.TryParse( strs[0], out major ) )
            {
                return null;
            }
            int minor = 0;
            if ( !int.TryParse( strs[1], out minor ) )
            {
                return null;
            }
            int? revision = null;
            if ( 3 <= strs.Length )
            {
                int temp;
                // An unparsable revision or subrevision becomes null instead of rejecting the
                // text, so "1.2.x" yields 1.2 and prints as "1.2".
                revision = int.TryParse( strs[2], out temp ) ? temp : (int?)null;
            }
            int? subRevision = null;
            if ( 4 <= strs.Length )
            {
                int temp;
                subRevision = int.TryParse( strs[3], out temp ) ? temp : (int?)null;
            }
            return new Version( major, minor, revision, subRevision );
        }

        /// <summary>
        /// Only the part after the last splitter is parsed, so "app-1.4.2" becomes "1.4.2". A null
        /// version throws NullReferenceException from Split.
        /// </summary>
        public static Version From( string version, char splitter='-' )
        {
            return new Version( version.Split(new char[]{ splitter } ).Last() );
        }

        /// <summary>  
        /// 同じインスタンスのコンパレータを返します  
        /// </summary>  
        /// <param name="obj">コンパレータに比較されるobj</param>  
        /// <returns>int</returns>  
        public int CompareTo(object obj)
        {
            if ( obj == null )
            {
                return 1;
            }
            // Any argument that is not a Version leaves other null, so reading other.Major throws.
            var other = obj as Version;
            if ( Major != other.Major )
            {
                // Returns the difference, not just its sign; comparing 3.1 with 1.9 returns 2.
                return Major - other.Major;
            }
            if ( Minor != other.Minor )
            {
                return Minor - other.Minor;
            }
            // Missing parts count as zero, so 1.2 and 1.2.0 compare as equal.
            var revision = Revision ?? 0;
            var otherRevision = other.Revision ?? 0;
            if ( revision != otherRevision )
            {
                return revision - otherRevision;
            }
            var subRevision = SubRevision ?? 0;
            var otherSubRevision = other.SubRevision ?? 0;
            if ( subRevision != otherSubRevision )
            {
                return subRevision - otherSubRevision;
            }
            return 0;
        }
        /// <summary>
        /// Set only by the private constructor that From uses.
        /// </summary>
        private string VersionString = null;

        /// <summary>  
        /// インスタンスを文字列で返却
        /// </summary>  
        /// <returns>string</returns>  
        public override string ToString()
        {
            if ( VersionString != null )
            {
                return VersionString;
            }
            if ( SubRevision.HasValue )
            {
                return $"{Major}.{Minor}.{Revision ?? 0}.{SubRevision.Value}";
            }
            if ( Revision.HasValue )
            {
                return $"{Major}.{Minor}.{Revision.Value}";
            }
            return $"{Major}.{Minor}";
        }
    }
}
