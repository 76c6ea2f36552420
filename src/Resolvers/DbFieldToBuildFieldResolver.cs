/*
 * Turns one RepoDb DbField into a MySQL column definition for DbTableHelper's CREATE and ALTER
 * statements. Resolve writes the uppercased name, then the type that GetTypeSql picks from the
 * field's SqlDbType, size and scale. It then adds nullability, a zero default for numeric types
 * and an optional COMMENT.
 */
using System.Text;
using System.Data;
using RepoDb.Interfaces;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.RepoDb.Resolvers
{
    public class DbFieldToBuildFieldResolver : IDbFieldToBuildFieldResolver, ITransientDependency
    {

        /// <summary>
        /// Example: a non-nullable Int field "age" becomes " AGE int(11) NOT NULL default 0 ".
        /// </summary>
        public string Resolve(DbField field)
        {
            StringBuilder typeBuilder = new();
            typeBuilder.AppendFormat(" {0} ", field.Name.ToUpper());
            typeBuilder.Append(GetTypeSql(field));
            // A primary key is always NOT NULL, even when the field says it is nullable.
            typeBuilder.AppendFormat(field.IsPrimary || !field.IsNullable ? " NOT NULL" : " NULL");

            // TinyInt is not in this list, so it gets no default.
            if (field.SqlDbType==SqlDbType.Int || field.SqlDbType == SqlDbType.BigInt ||
                field.SqlDbType == SqlDbType.SmallInt || field.SqlDbType == SqlDbType.Float ||
                field.SqlDbType == SqlDbType.Decimal || field.SqlDbType == SqlDbType.Real ||
                field.SqlDbType == SqlDbType.Money || field.SqlDbType == SqlDbType.SmallMoney ||
                field.SqlDbType == SqlDbType.Bit)
            {
                typeBuilder.AppendFormat(" default 0 ");
            }

            if (!field.Description.IsNullOrEmpty())
            {
                // Single quotes are doubled so the description stays inside the string literal,
                // e.g. it's becomes it''s.
                typeBuilder.AppendFormat(" COMMENT '{0}' ", field.Description.Replace("'", "''"));
            }
            return typeBuilder.ToString();
        }

        private string  GetTypeSql(DbField field)
        {
            int size;
            byte scale;
            SqlDbType fieldType = field.SqlDbType ;
            // A missing size becomes 255. This reaches later cases: a TinyInt with no size gives
            // tinyint(255) UNSIGNED, and a VarChar with no size gives varchar(255).
            size = field.Size ?? 255;
            scale = field.Scale ?? 0;
            switch (fieldType)
            {
                //数字类型
                case SqlDbType.Int:
                    return "int(11)";
                case SqlDbType.TinyInt:
                    return $"tinyint({(size > 0 ? size : 4)}) UNSIGNED";
                case SqlDbType.BigInt:
                    return fieldType.ToString().ToLower();
                case SqlDbType.SmallInt:
                case SqlDbType.Timestamp:

                    return fieldType.ToString().ToLower();
                case SqlDbType.Float:
                    return "double";
                case SqlDbType.Real:
                    return "float";
                //日期类型
                case SqlDbType.Date:
                case SqlDbType.Time:
                case SqlDbType.DateTime:
                    return fieldType.ToString().ToLower();
                case SqlDbType.SmallDateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.DateTimeOffset:
                    //mysql最大只支持6位., MySql8 默认为DATETIME(0), 未设置精度会导致只能存到秒，毫秒数会导致存储报错，所以统一设为6
                    return "datetime(6)" ;
                //逻辑类型
                case SqlDbType.Bit:
                    return "bit(1)";
                //小数类型
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                case SqlDbType.Udt:
                    // Precision is fixed at 18 whatever the field's size; only the scale comes
                    // from the field, e.g. scale 2 gives decimal(18,2).
                    size = 18;
                    return $"decimal({size},{scale})";
                //二进制类型
                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.VarBinary:
                case SqlDbType.Variant:
                    // Sizes 1 to 255 become fixed binary. A missing size therefore gives
                    // binary(255).
                    if (size > 0 && size <= 255)
                    {
                        //mysql 长度不足16位自动变成 varbinary, 会导致后续加载实体时出现问题
                        if (size <= 16)
                        {
                            size = 255;
                        }
                        return $"binary({size})";
                    }
                    // Past the first check, a size above 16777215 or negative gives longblob. Size
                    // 0 gives tinyblob, 256 to 65535 gives blob, and the rest gives mediumblob;
                    // for example 1000 becomes blob.
                    if (size < 0 || size > 16777215)
                    {
                        return "longblob";
                    }
                    else if (size <= 255)
                    {
                        return "tinyblob";
                    }
                    else if (size <= 65535)
                    {
                        return "blob";
                    }
                    else 
                    {
                        return "mediumblob";
                    }
                //文本类型
                
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                    var stringType = fieldType.ToString().ToLower();
                    // A text column can't serve as a plain key here, so text and ntext keys become
                    // varchar(255).
                    if(field.IsPrimary && stringType.EndsWith("text"))
                    {
                        return "varchar(255)";
                    }
                    //去除多余的n开头字符，如ntext
                    if (stringType[0] == 'n')
                    {
                        // nvarchar becomes varchar, nchar becomes char and ntext becomes text.
                        stringType = stringType.Substring(1);
                    }
                    //根据不同长度及文本类型，返回不同的数据类型。
                    if (stringType.ToLower() == "text" || size == -1 || size > 21000)
                    {
                        // Size -1 means unlimited and picks longtext; otherwise the size picks the
                        // smallest text type. For example, Text with no size (255) gives tinytext,
                        // and VarChar of 30000 gives text.
                        if (size == -1 || size > 16777215)
                        {
                            return "longtext";
                        }
                        else if(size <= 255)
                        {
                            return "tinytext";
                        }
                        else if(size <= 65535)
                        {
                            return "text";
                        }
                        else
                        {
                            return "mediumtext";
                        }
                    }
                    else
                    {
                        // Char and VarChar of up to 21000 keep their declared length, e.g.
                        // NVarChar of 100 gives varchar(100).
                        return $"{stringType}({size})";
                    }
                //uniqueidentifier类型
                case SqlDbType.UniqueIdentifier:
                    // 36 characters holds the hyphenated text form of a GUID.
                    return "char(36)";
                //xml类型
                case SqlDbType.Xml:
                    return "mediumtext";
                default:
                    // Any type not listed above falls back to varchar of the field size, 255 when
                    // none is set.
                    return $"varchar({size})";
            }
        }
    }
}
