/*
 * Maps each row from an IDataReader to a new T through reflection, for use as a Spring IRowMapper.
 * For every writable public property, it looks for a column with the same name, ignoring case. It
 * converts the column value to the property's type and assigns it. Columns with no matching
 * property are ignored, and properties with no column keep the value set by T's constructor. A
 * failed conversion or assignment raises an Assert failure that names the property and the value.
 */
using System;
using System.Data;
using System.Reflection;

using Zaldalor.Utils;
using Spring.Data.Generic;

namespace Zaldalor.SQL
{
    // T should have default constructor 
    class ObjPropRowMapper<T> : IRowMapper<T>
    {
        // 자주 쓰는 property 타입에 대한 미리 만들어진 Type 값들 
        private static readonly Type T_STR = typeof(string);
        private static readonly Type T_DATE = typeof(DateTime); 
        private static readonly Type T_INT32 = typeof(int);
        private static readonly Type T_INT64 = typeof(long);
        private static readonly Type T_SINGLE = typeof(Single); 
        private static readonly Type T_DOUBLE = typeof(Double);
        private static readonly Type T_BOOL = typeof(bool);
        private static readonly Type T_NULLABLE = typeof(Nullable);

        // 현재 DataReader의 row 한줄에 대한 mapping 
        public T MapRow(IDataReader dr, int rowNum)
        {
            T instance = Activator.CreateInstance<T>(); 
            Type type = typeof(T);
            // The property list is looked up again for every row.
            PropertyInfo[] piarr = AssemblyUtils.GetPropsPublic(type); 
            foreach (PropertyInfo property in piarr)
            {
                if (!property.CanWrite) continue; 

                // Each property scans all columns, so the cost per row is properties times
                // columns.
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    string colname = dr.GetName(i); 
                    bool samename = property.Name.Equals(colname, StringComparison.OrdinalIgnoreCase);
                    if (samename)
                    {
                        object colvalue = null; 
                        try
                        {
                            colvalue = dr[colname]; 

                            if (colvalue is DBNull)
                            {
                                // DBNull becomes null before being assigned to the property.
                                colvalue = null; 
                            }
                            else if (!property.PropertyType.Equals(T_STR))
                            {
                                if (property.PropertyType.Equals(T_INT32))
                                {
                                    colvalue = Convert.ToInt32(colvalue);
                                }
                                else if (property.PropertyType.Equals(T_DATE))
                                {
                                    // A long is read as DateTime ticks and a string goes through
                                    // DateUtils.Parse; any other source type is assigned
                                    // unchanged.
                                    if (colvalue.GetType().Equals(T_INT64))
                                    {
                                        colvalue = new DateTime((long)colvalue); 
                                    }
                                    else if (colvalue.GetType().Equals(T_STR))
                                    {
                                        colvalue = DateUtils.Parse((string)colvalue); 
                                    }
                                }
                                else if (property.PropertyType.Equals(T_INT64))
                                {
                                    colvalue = Convert.ToInt64(colvalue); 
                                }
                                else if (property.PropertyType.IsEnum)
                                {
                                    // Enums are resolved from the column's string form through
                                    // EnumUtils.ObjV.
                                    colvalue = EnumUtils.ObjV(property.PropertyType, colvalue.ToString()); 
                                }
                                else if (property.PropertyType.Equals(T_SINGLE))
                                {
                                    colvalue = Convert.ToSingle(colvalue);
                                }
                                else if (property.PropertyType.Equals(T_DOUBLE))
                                {
                                    colvalue = Convert.ToDouble(colvalue); 
                                }
                                else if (property.PropertyType.Equals(T_BOOL))
                                {
                                    colvalue = Convert.ToBoolean(colvalue);
                                }
                                else if (AssemblyUtils.IsNullableType(property.PropertyType))
                                {
                                    Type undertype = Nullable.GetUnderlyingType(property.PropertyType);
                                    
                                    if(undertype.IsEnum)
                                    {
                                        colvalue = EnumUtils.ObjV(undertype, colvalue.ToString());
                                    }
                                    else
                                    {
                                        colvalue = Convert.ChangeType(colvalue, undertype); 
                                    }
                                }
                            } // else if 

                            property.SetValue(instance, colvalue, null);
                        }
                        catch (Exception ex)
                        {
                            // Wraps any conversion or assignment error, adding the property name
                            // and the value.
                            Assert.Fail("ObjPropRowMapper error in {0}/{1}, {2}",
                                property.Name, colvalue, ex);
                        }
                        // Only the first column whose name matches is used for a property.
                        break; 
                    } // if
                } // for i
            } // foreach property
            return instance;
        }
    }
}
