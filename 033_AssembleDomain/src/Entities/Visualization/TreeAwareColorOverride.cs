/*
 * ColorOverride variant that identifies its target by a tree node path. Its constructors leave Id
 * and VersionId at 0.
 */
namespace Assemble.Domain.Entities.Visualization
{
    public class TreeAwareColorOverride : ColorOverride
    {
        public string TreeNodePath { get; set; }

        public TreeAwareColorOverride()
            : base()
        { }
        /// <summary>
        /// Chains through this() to the base constructor, so all channels start at 255 and alpha
        /// stays 255 when none is given.
        /// </summary>
        public TreeAwareColorOverride(string nodePath, byte red, byte green, byte blue, byte? alpha = null)
            :this()
        {
            TreeNodePath = nodePath;
            Red = red;
            Green = green;
            Blue = blue;
            if (alpha != null)
            {
                Alpha = alpha.Value;
            }
        }
    }
}
