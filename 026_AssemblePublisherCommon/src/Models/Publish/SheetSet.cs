/*
 * Describes a sheet set by Id and display name, and supplies two shared sentinel instances for the
 * "all sheets" and "no sheets" choices; ToString returns Name, so list controls show the name.
 */
namespace Assemble.Publisher.Common.Models.Publish
{
    public class SheetSet
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Being static readonly, this field always refers to the same instance, so callers can
        /// check for it by reference comparison.
        /// </summary>
        public static readonly SheetSet AllSheets = new SheetSet()
                                                    {
                                                      Id = "<All Sheets>",
                                                      Name = "<All Sheets>"
                                                    };

        public static readonly SheetSet NoSheets = new SheetSet()
                                                   {
                                                     Id = "<No Sheets>",
                                                     Name = "<No Sheets>"
                                                   };
    }
}
