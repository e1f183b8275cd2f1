/*
 * Base for table-field filters built either from a template field or from stored filter values.
 * Each constructor copies the field id into both the serialized field and id members, so Id and
 * __Field agree. It also fixes the table id, which cannot change afterwards; the parameterless
 * constructor leaves the table id at 0.
 */
using System.Runtime.Serialization;
using DotNetUtils;
using ExcelExtensions;

namespace AddinInterfaces.Models.Filters
{
    public abstract class FilterNewBase : FilterBase
    {
        protected readonly int _tableId;

        public override int TableId => _tableId;

        protected FilterNewBase()
        {
        }

        protected FilterNewBase(TemplateField templateField, bool listOnly)
        {
            __Field = id = templateField.Id;
            Name = templateField.Name;
            _tableId = templateField.TableId;
            Type = templateField.Type;
            IsNewListOnly = listOnly;
        }

        protected FilterNewBase(FiltersStorageValues storageValues)
        {
            __Field = id = storageValues.Id;
            Name = storageValues.Name;
            _tableId = storageValues.TableId.ToIntOrZero();
            Type = storageValues.Type;
            IsNewListOnly = storageValues.ListOnly;
        }

        public override string KeyForFilterFunction => Id.ToString();
        public override bool IsGlobal => false;
        [DataMember(Name = "id")]
        public int id { get; set; }
        public override int Id => id;
        public override void DoDecode()
        {
            base.DoDecode();

            // Also decodes each entry of Fields, when there are any.
            Fields?.ForEach(f => f.DoDecode());
        }
    }
}
