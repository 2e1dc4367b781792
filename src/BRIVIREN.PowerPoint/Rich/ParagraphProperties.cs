/*
 * Holds a paragraph's level and bullet settings, which list rendering reads and compares, with
 * value equality over all four fields.
 */
namespace BRIVIREN.PowerPoint.Rich;

public class ParagraphProperties : IEquatable<ParagraphProperties>
{
    /// <summary>
    /// A paragraph counts as bulleted when it has a bullet character or a non-default numbering
    /// style.
    /// </summary>
    public bool HasBullet => BulletChar is not null || BulletNumberStyle != default;
    public int Level;
    public AutoNumberStyle BulletNumberStyle;
    public int? BulletNumberStart;
    public char? BulletChar;

    /// <summary>
    /// Looser than Equals: ignores Level and BulletNumberStart, so items at different levels or
    /// start values still share a style.
    /// </summary>
    public bool SameBulletStyle(ParagraphProperties other)
    {
        if (other.HasBullet != HasBullet) return false;
        if (BulletChar != other.BulletChar) return false;
        return BulletNumberStyle == other.BulletNumberStyle;
    }

    #region Equality
    public bool Equals(ParagraphProperties other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Level == other.Level 
               && BulletNumberStyle == other.BulletNumberStyle 
               && BulletNumberStart == other.BulletNumberStart 
               && BulletChar == other.BulletChar;
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires an exact type match, so a subclass instance never equals a base instance even
        // when the fields agree.
        if (obj.GetType() != GetType()) return false;
        return Equals((ParagraphProperties)obj);
    }

    public override int GetHashCode()
    {
         // Mixes the same four fields that Equals compares, so equal instances hash alike;
         // unchecked lets the multiplication wrap instead of throwing.
         unchecked
         {
             var hashCode = Level;
             hashCode = (hashCode * 397) ^ (int)BulletNumberStyle;
             hashCode = (hashCode * 397) ^ BulletNumberStart.GetHashCode();
             hashCode = (hashCode * 397) ^ BulletChar.GetHashCode();
             return hashCode;
         }
    }
    
    /// <summary>
    /// Static object.Equals handles null on either side before it calls the virtual Equals.
    /// </summary>
    public static bool operator ==(ParagraphProperties left, ParagraphProperties right) => Equals(left, right);

    public static bool operator !=(ParagraphProperties left, ParagraphProperties right) => !Equals(left, right);
    #endregion
}
