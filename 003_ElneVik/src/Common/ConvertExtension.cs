/*
 * Converts parameter values between text, doubles and raw bytes, and reads and edits an XML
 * parameter tree. ConvertExtension parses numbers written with either decimal separator and
 * formats them to the number of decimals implied by a scale factor (mul). XmlConfig expects the
 * root's children to be groups and the groups' children to be parameter elements keyed by a
 * "number" attribute. It finds and adds groups and parameters, reads their attributes with
 * fallbacks, and stores values to send in a "write" attribute. Its byte helpers decode raw bytes
 * into scaled strings and encode them back, using GetDataType, TypeToBytes and GetArrayLength for
 * sizes and splitting or filling buffers that hold one or two parameter sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ElneVik.Common
{
    public static class ConvertExtension
    {
        /// <summary>
        /// Конвертирует для обращения к преобразователю частоты в нужный формат
        /// 10.0666666666 -> 10.07 (при коэфф. mul=0.01)
        /// </summary>
        /// <param name="value">Значение для конвертации</param>
        /// <param name="mul">Автоматически определяет точность</param>
        /// <returns>Конвертированный в строку формат</returns>
        public static string ToString(this double value, double mul)
        {
            // Определяем точность округления
            var round = (1 / mul).ToString().Length - 1;
            // The decimal count is the printed length of 1/mul minus one. With mul 0.1, "10" gives
            // 1 decimal, and with mul 1, "1" gives 0, so 10.06 with mul 0.1 becomes 10.1.
            // Math.Round here rounds midpoints to even.
            value = Math.Round(value, round);
            // The invariant culture always prints '.' whatever the thread culture, and "F" pads
            // with zeros, so 5 with mul 0.01 gives "5.00".
            return value.ToString("F" + round, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Конвертирует в double. Строка может содержать запятую и точку
        /// </summary>
        /// <param name="str">Конвертируемая строка</param>
        /// <returns>Конвертированное значение</returns>
        public static double ToDouble(this string str)
        {
            // Null and empty input both end as 0.
            if (string.IsNullOrEmpty(str))
                str = "0";
            // Commas become dots first, so "1,5" and "1.5" both parse as 1.5 under the invariant
            // culture.
            str = str.Replace(',', '.');
            var booleanValue = double.TryParse(str,
                NumberStyles.Any, CultureInfo.InvariantCulture, out var value);
            if (!booleanValue)
            {
                // As a fallback, dots are turned into commas and the text is parsed with the
                // current culture's rules.
                str = str.Replace('.', ',');
                booleanValue = double.TryParse(str, out value);
            }
            // Text that neither pass accepts yields 0 instead of an exception, so callers cannot
            // tell "0" from unparseable input.
            if (!booleanValue)
                return 0;
            return value;
        }

        public static XDocument Clone(this XDocument doc)
        {
            // The XDocument copy constructor builds a separate tree, so edits to the result leave
            // doc untouched.
            return new XDocument(doc);
        }
    }

    /// <summary>
    /// The lookup methods scan the two-level root, group and parameter tree in document order.
    /// </summary>
    public static class XmlConfig
    {
        // Проверка существования группы
        public static bool IsExistGroup(string paramNumber, XDocument doc)
        {
            // The group key is the text before the first '-'. It must stand in the group name as a
            // whole number, so the key "1" matches "Группа 1." but not "Группа 10."; the first
            // group in document order wins.
            string currentGroup = paramNumber.Split('-')[0];
            // Every top-level element must carry a name attribute, or reading .Value throws.
            foreach (var group in doc.Root.Elements())
            {
                if (Regex.IsMatch(group.Attribute("name").Value, $@"(?<!\d){Regex.Escape(currentGroup)}(?!\d)"))
                {
                    return true;
                }
            }

            return false;
        }

        // Получение группы
        public static XElement GetGroup(string paramNumber, XDocument doc)
        {
            // The result is null when no group name contains the key as a whole number.
            string currentGroup = paramNumber.Split('-')[0];
            foreach (var group in doc.Root.Elements())
            {
                // The same whole-number match as IsExistGroup.
                if (Regex.IsMatch(group.Attribute("name").Value, $@"(?<!\d){Regex.Escape(currentGroup)}(?!\d)"))
                {
                    return group;
                }
            }

            return null;
        }

        // Добавление группы
        public static XElement AddGroup(string paramNumber, XDocument doc)
        {
            string currentGroup = paramNumber.Split('-')[0];
            // If a matching group already exists, no new one is added; the call returns the first
            // matching group.
            if (!IsExistGroup(paramNumber, doc))
            {
                // A new group is appended at the end of the root and named from the key, so "3-15"
                // gives "Группа 3.", which the whole-number match in GetGroup then finds.
                var group = new XElement("item");
                group.SetAttributeValue("name", $"Группа {currentGroup}.");
                doc.Root?.Add(group);
            }

            return GetGroup(paramNumber, doc);
        }

        // Добавление скрытой группы
        public static XElement AddHideGroup(string paramNumber, XDocument doc)
        {
            string currentGroup = paramNumber.Split('-')[0];
            // An existing group is returned as it is, so hide="1" is set only on a group that this
            // call creates.
            if (!IsExistGroup(paramNumber, doc))
            {
                var group = new XElement("item");
                group.SetAttributeValue("name", $"Группа {currentGroup}.");
                group.SetAttributeValue("hide", "1");
                doc.Root?.Add(group);
            }

            return GetGroup(paramNumber, doc);
        }

        // Проверка существования параметра
        public static bool IsExistParam(string paramNumber, XDocument doc)
        {
            // The exact string comparison spans all groups, so "1-2" and "1-02" are different
            // parameters. Every parameter element needs a number attribute here.
            foreach (var group in doc.Root.Elements())
            {
                foreach (var param in group.Elements())
                {
                    string paramNum = param.Attribute("number").Value;
                    if (paramNumber == paramNum)
                        return true;
                }
            }

            return false;
        }

        // Получение параметра
        public static XElement GetParam(string paramNumber, XDocument doc)
        {
            foreach (var group in doc.Root.Elements())
            {
                foreach (var param in group.Elements())
                {
                    // Elements without a number attribute are skipped through ?. instead of
                    // throwing.
                    string paramNum = param.Attribute("number")?.Value;
                    if (paramNumber == paramNum)
                        return param;
                }
            }

            return null;
        }

        // Получение параметра(ов)
        public static XElement[] GetParams(string paramNumber, XDocument doc)
        {
            // Array parameters repeat one number over several sibling elements, so this collects
            // all of them across all groups in document order. The array is empty when none match.
            List<XElement> retVal = new List<XElement>();
            foreach (var group in doc.Root.Elements())
            {
                foreach (var param in group.Elements())
                {
                    string paramNum = param.Attribute("number")?.Value;
                    if (paramNumber == paramNum)
                        retVal.Add(param);
                }
            }

            return retVal.ToArray();
        }

        // Добавление параметра
        public static XElement AddParam(string paramNumber, XElement group, XDocument doc)
        {
            var param = new XElement("item");
            param.SetAttributeValue("number", paramNumber);
            // The duplicate check spans the whole document, not only group, so if the number
            // already exists in another group, that element is returned and the new one is
            // dropped.
            if (!IsExistParam(paramNumber, doc))
            {
                group.Add(param);
            }

            return GetParam(paramNumber, doc);
        }

        // Добавление скрытого параметра
        public static XElement AddHideParam(string paramNumber, XElement group, XDocument doc)
        {
            var param = new XElement("item");
            param.SetAttributeValue("number", paramNumber);
            param.SetAttributeValue("hide", "1");
            // As in AddParam, hide="1" takes effect only when the parameter is new.
            if (!IsExistParam(paramNumber, doc))
            {
                group.Add(param);
            }

            return GetParam(paramNumber, doc);
        }

        // Добавление параметру значение для записи в ПЧ
        public static bool WriteData(string paramNumber, XDocument doc, string value)
        {
            // Only the first parameter with this number gets the value; later array elements
            // sharing the number are left unchanged.
            var param = GetParam(paramNumber, doc);
            if (param != null)
            {
                param.SetAttributeValue("write", value);
                return true;
            }
            else return false;
        }

        // Записать значение
        public static void WriteData(XElement param, string value)
        {
            // XElement.SetAttributeValue removes the attribute when value is null, and GetAnyValue
            // then falls back to default.
            param.SetAttributeValue("write", value);
        }

        // Получить номер параметра из xml
        public static string GetParamNumber(XElement param)
        {
            // A missing attribute gives "" rather than null; of the string getters, only GetMul
            // has another fallback.
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "number");
            if (attribute == null)
                return "";
            return attribute.Value;
        }

        // Get name of param from XML
        public static string GetName(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "name");
            if (attribute == null)
                return "";
            return attribute.Value;
        }

        // Get description from XML
        public static string GetDescription(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "description");
            if (attribute == null)
                return "";
            return attribute.Value;
        }

        // Получить значение по умолчанию
        public static string GetParamDefaultValue(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "default");
            if (attribute == null)
                return "";
            return attribute.Value;
        }

        // Получить значение параметра для записи в ПЧ
        public static string GetParamValue(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "write");
            if (attribute == null)
                return "";
            return attribute.Value;
        }

        // Получить любое значение из aтрибута write,default
        public static string GetAnyValue(XElement param)
        {
            var attributes = param.Attributes();
            // The pending write value takes priority, and default is used only when no write
            // attribute exists. An empty write="" still wins over default.
            var attribute = attributes
                .FirstOrDefault(x => x.Name == "write");
            if (attribute == null)
            {
                attribute = attributes
                    .FirstOrDefault(x => x.Name == "default");
                if (attribute == null)
                    return "";
            }

            return attribute.Value;
        }

        // Получить mul
        public static string GetMul(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "mul");
            // Without mul the scale is 1, so values are used unscaled and formatted with no
            // decimals.
            if (attribute == null)
                return "1";
            return attribute.Value;
        }

        // Получить значения параметра
        public static string GetParamRange(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "range");
            if (attribute == null)
                return "";
            return attribute.Value;
        }

        // Получить индекс элемента массива
        public static string GetIndexOfArray(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "regidx");
            if (attribute == null)
                return "";
            return attribute.Value;
        }

        // Возвращает значения и тип значения 
        public static Range GetParamRange(string range)
        {
            // Null or empty input gives Min = Max = 0 with Type Range, the zero value of
            // RangeType.
            if (string.IsNullOrEmpty(range))
                return new Range();
            // Splitting on '-' cannot tell a minus sign from the separator, so the piece count
            // picks the form: "10-50" gives 2 pieces, "5" or "1,2,3" gives 1, and a leading minus
            // gives 3 or more.
            var strRange = range.Split('-');
            double min, max;
            RangeType type = RangeType.Range;

            // Диапазон от - до
            // -50,8-50,7
            if (strRange.Length == 2)
            {
                // For example, "10-50" gives Min 10, Max 50 and Type Range.
                min = ConvertExtension.ToDouble(strRange[0]);
                max = ConvertExtension.ToDouble(strRange[1]);
            }
            // Выборочный диапазон
            // 1,2,3,4,5,8-10
            else if (strRange.Length == 1)
            {
                // Only the first two listed values become Min and Max. A single value with no
                // comma is both.
                var valuesStr = strRange[0].Split(',');
                min = ConvertExtension.ToDouble(valuesStr[0]);
                max = ConvertExtension.ToDouble(valuesStr[valuesStr.Length > 1 ? 1 : 0]);
                // For example, "1,2,3" gives Min 1 and Max 2. A comma decimal such as "0,5" is
                // split as a list here, giving Min 0 and Max 5.
                type = RangeType.Select;
            }
            // Диапазон отрицательных чисел
            // -100--1
            else
            {
                // Example: "-100--1" splits into "", "100", "", "1", so Max is the negated index 3;
                // "-50,8-50,7" splits into "", "50,8", "50,7", so Max is index 2.
                min = ConvertExtension.ToDouble("-" + strRange[1]);
                max = ConvertExtension.ToDouble(strRange.Length > 3 ? "-" + strRange[3] : strRange[2]);
                // Every form with a leading minus is typed Select, even a from-to pair such as
                // "-100--1".
                type = RangeType.Select;
            }

            return new Range {Type = type, Max = max, Min = min};
        }

        // Получить hide
        public static bool IsHide(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "hide");
            // Any non-empty value counts, so hide="0" still hides; only a missing or empty
            // attribute gives false.
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value))
                return true;
            return false;
        }

        // Получить owc
        public static bool IsOWC(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "owc");
            // As with IsHide, any non-empty owc value gives true.
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value))
                return true;
            return false;
        }

        // Получить modify
        public static bool IsModify(XElement param)
        {
            var attribute = param.Attributes()
                .FirstOrDefault(x => x.Name == "modify");
            // The parameter is editable unless modify is exactly "НЕТ", compared case-sensitively.
            // A missing attribute, "" or any other text gives true.
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value) && attribute.Value == "НЕТ")
                return false;
            return true;
        }

        // Сравнение значений
        public static bool AreDifferent(string value1, string value2)
        {
            bool result = false;
            // A null or empty value on either side gives false. Otherwise the values compare as
            // numbers, so "1,50" and "1.5" are equal, and unparseable text counts as 0.
            if (!string.IsNullOrEmpty(value1) && !string.IsNullOrEmpty(value2))
            {
                result = value1.ToDouble() != value2.ToDouble();
            }
            return result;
        }

        // Получение типа переменной
        public static Packet.Paramtype GetDataType(XElement param)
        {
            // The type attribute is parsed by name, ignoring case, so "uint16" yields Uint16. A
            // missing attribute or an unknown name throws.
            return (Packet.Paramtype) Enum.Parse(typeof(Packet.Paramtype),
                param.Attribute("type").Value, true);
        }

        // Получение длины типа
        public static byte TypeToBytes(Packet.Paramtype type)
        {
            // Any type not listed yields 0.
            byte bLength = 0;
            switch (type)
            {
                case Packet.Paramtype.Uint8:
                    bLength = 1;
                    break;
                case Packet.Paramtype.Uint16:
                    bLength = 2;
                    break;
                case Packet.Paramtype.Uint32:
                    bLength = 4;
                    break;
                case Packet.Paramtype.Int8:
                    bLength = 1;
                    break;
                case Packet.Paramtype.Int16:
                    bLength = 2;
                    break;
                case Packet.Paramtype.Int32:
                    bLength = 4;
                    break;
            }

            return bLength;
        }

        // Проверка на массив
        public static bool IsArray(XElement param)
        {
            return param.Attributes()
                .FirstOrDefault(x => x.Name == "regidx") != null;
        }

        // Получить длину массива записей в xml
        public static byte GetArrayLength(XElement param)
        {
            // Array elements are sibling elements sharing one number, so the count, this element
            // included, is the array length; a plain parameter gives 1. Every sibling needs a
            // number attribute.
            var group = param.Parent;
            var number = param.Attribute("number").Value;
            int iLength = 0;
            foreach (var xElement in group.Elements())
            {
                if (xElement.Attribute("number").Value == number)
                {
                    iLength++;
                }
            }

            // The count must fit the byte return type.
            if (iLength > 255)
                throw new Exception("Слишком большое количество элементов массива");
            return (byte) iLength;
        }

        // Определение есть ли второй набор
        public static bool IsTwoSetups(int bArrayLength, int bCount, int arrayLength)
        {
            bool retVal = false;
            // For example, a Uint16 array of 3 elements makes one set 2 * 3 = 6 bytes. A 6-byte
            // buffer then means one set, 12 bytes means two, and any other length throws.
            var count = bCount * arrayLength;
            if (bArrayLength == count)
            {
                retVal = false;
            }
            else if (bArrayLength == count * 2)
            {
                retVal = true;
            }
            else
            {
                throw new Exception($"Ошибка определения количества наборов. Один набор должен занимать {count} байт, но в " +
                                    $"входном массива {bArrayLength} байт");
            }
            return retVal;
        }

        // Преобразование массива байтов в одну переменную
        public static string ByteArrayConvertToSingleData(XElement param, byte[] resultBValue)
        {
            string resValue = "";
            var type = GetDataType(param);
            switch (type)
            {
                case Packet.Paramtype.Uint8:
                    // Only the first byte is read, as Int8 does with its sign.
                    resValue = resultBValue.First().ToString();
                    break;
                case Packet.Paramtype.Uint16:
                    // BitConverter reads in the host's byte order, so on a little-endian host the
                    // bytes B3 01 give 435.
                    resValue = BitConverter.ToUInt16(resultBValue, 0).ToString();
                    break;
                case Packet.Paramtype.Uint32:
                    resValue = BitConverter.ToUInt32(resultBValue, 0).ToString();
                    break;
                case Packet.Paramtype.Int8:
                    resValue = ((sbyte) resultBValue.First()).ToString();
                    break;
                case Packet.Paramtype.Int16:
                    resValue = BitConverter.ToInt16(resultBValue, 0).ToString();
                    break;
                case Packet.Paramtype.Int32:
                    resValue = BitConverter.ToInt32(resultBValue, 0).ToString();
                    break;
            }

            // Without a "mul" attribute the scale is 1. The result is formatted with that mul's
            // precision.
            var mul = GetMul(param).ToDouble();
            return (resValue.ToDouble() * mul).ToString(mul);
        }

        // Расшифровка массива значений
        public static string[] ByteArrayConvertToMultipleData(XElement param, byte[] resultBValue)
        {
            List<string> resValue = new List<string>();
            // Определяем тип массива
            var type = GetDataType(param);
            byte dataSize = TypeToBytes(type);

            int bIdx = 0;
            // The index advances one element at a time. A length that is not a multiple of
            // dataSize makes BitConverter throw on the short tail for the multi-byte types.
            while (bIdx < resultBValue.Length)
            {
                string data = "";
                switch (type)
                {
                    case Packet.Paramtype.Uint8:
                        data = (resultBValue[bIdx]).ToString();
                        break;
                    case Packet.Paramtype.Uint16:
                        data = BitConverter.ToUInt16(resultBValue, bIdx).ToString();
                        break;
                    case Packet.Paramtype.Uint32:
                        data = BitConverter.ToUInt32(resultBValue, bIdx).ToString();
                        break;
                    case Packet.Paramtype.Int8:
                        data = ((sbyte) resultBValue[bIdx]).ToString();
                        break;
                    case Packet.Paramtype.Int16:
                        data = BitConverter.ToInt16(resultBValue, bIdx).ToString();
                        break;
                    case Packet.Paramtype.Int32:
                        data = BitConverter.ToInt32(resultBValue, bIdx).ToString();
                        break;
                    default:
                        // A type of no known size would never advance the index.
                        throw new Exception("Неизвестный тип переменной");
                }

                var mul = GetMul(param).ToDouble();
                var convertData = data.ToDouble() * mul;
                // Each element is scaled and formatted as in ByteArrayConvertToSingleData, so the
                // Int16 value -5 with mul 0.1 gives "-0.5".
                resValue.Add(convertData.ToString(mul));

                bIdx += dataSize;
            }

            return resValue.ToArray();
        }

        // В массиве массивов получить тот, который соответствует передаваемому setup
        public static byte[] GetArrayBySetup(Setup setup, byte[] bArray, XElement param)
        {
            int byteSize = TypeToBytes(GetDataType(param));
            // Если массив
            byte bArrayLenth = GetArrayLength(param);
            // A buffer holding one set is returned as the same array instance.
            if (!IsTwoSetups(bArray.Length, byteSize, bArrayLenth))
                return bArray;
            byte[] retVal = new byte[bArray.Length / 2];
            if (IsArray(param))
                byteSize *= bArrayLenth;
            switch (setup)
            {
                case Setup.Setup1:
                    // Setup1 takes the first set. Any other value, Undefined included, takes the
                    // second set, which starts right after the first. For example, 12 bytes split
                    // into bytes 0–5 for Setup1 and bytes 6–11 for Setup2.
                    Array.Copy(bArray, 0, retVal, 0, byteSize);
                    break;
                default:
                    Array.Copy(bArray, byteSize, retVal, 0, byteSize);
                    break;
            }

            return retVal;
        }

        // Преобразовать значение в байт массив
        public static byte[] SingleDataConvertToByteArray(XElement param, string stringValue)
        {
            var mul = param.Attributes()
                .FirstOrDefault(x => x.Name == "mul");
            double dMul = 1;
            if (mul != null)
                dMul = mul.Value.ToDouble();
            // The display value is divided by mul and rounded before the casts below, so "4.35"
            // with mul 0.01 gives 435 despite floating error.
            double uiValue = Math.Round(stringValue.ToDouble() / dMul);

            var type = GetDataType(param);
            switch (type)
            {
                case Packet.Paramtype.Uint8:
                    return new byte[] {(byte) uiValue};
                case Packet.Paramtype.Uint16:
                    // GetBytes uses host byte order, so 435 as Uint16 gives B3 01 on a
                    // little-endian host, matching the decoding in ByteArrayConvertToSingleData.
                    return BitConverter.GetBytes((UInt16) uiValue);
                case Packet.Paramtype.Uint32:
                    return BitConverter.GetBytes((UInt32) uiValue);
                case Packet.Paramtype.Int8:
                    return new byte[] {(byte) uiValue};
                case Packet.Paramtype.Int16:
                    return BitConverter.GetBytes((Int16) uiValue);
                case Packet.Paramtype.Int32:
                    return BitConverter.GetBytes((Int32) uiValue);
                default:
                    throw new Exception("Неизвестный тип переменной");
            }
        }

        // Заполнить byte array-вый массив память
        public static byte[] FillArrayBySetup(Setup setup, byte[] sourceArray, byte[] destinationArray)
        {
            // Equal lengths mean destination holds one set, so setup is ignored and the whole
            // source is copied.
            if (sourceArray.Length == destinationArray.Length)
                setup = Setup.Setup1;

            switch (setup)
            {
                case Setup.Setup1:
                    Array.Copy(sourceArray, 0, destinationArray, 0, sourceArray.Length);
                    break;
                default:
                    // The second set is written right after the first, the inverse of
                    // GetArrayBySetup, so destination must be at least twice the source length.
                    // Destination is filled in place and returned.
                    Array.Copy(sourceArray, 0, destinationArray, sourceArray.Length, sourceArray.Length);
                    break;
            }

            return destinationArray;
        }

        // Удаляет все параметры, которые отсутствуют в xml
        public static void RemoveAllNonExist(ref Models.ParamModel[] Params, XDocument doc)
        {
            // A list copy lets items be removed by index, and the result replaces the caller's
            // array through ref.
            var paramsTemp = Params.ToList();
            for (int i = 0; i < paramsTemp.Count; i++)
            {
                string currentNumber = paramsTemp[i].number;
                // Every parameter element in every group needs a number attribute, or .Value
                // throws.
                if (doc.Root.Elements().SelectMany(gs => gs.Elements(), (gs, p) => new {gs, p})
                        .Where(a => a.p.Attribute("number").Value == currentNumber).Select(a => a.p)
                        .FirstOrDefault() == null)
                {
                    paramsTemp.Remove(paramsTemp[i]);
                    // Stepping back re-checks the index the next item shifted into; without it,
                    // that item would be skipped.
                    i--;
                }
                Params = paramsTemp.ToArray();
            }
        }

        public static XElement GetXmlParmByAddress(string hexAddress, XDocument config, string index = "")
        {
            // The hex address is turned into decimal text to match the dec attribute, so "1A"
            // becomes "26". Input that is not hex throws FormatException.
            string strAddress = Int32.Parse(hexAddress, System.Globalization.NumberStyles.HexNumber).ToString();
            foreach (var group in config.Root.Elements())
            {
                foreach (var param in group.Elements())
                {
                    if (param.Attribute("dec").Value == strAddress)
                    {
                        // Если массив, то проверим, не тот ли индекс
                        var attributeIdx = GetIndexOfArray(param);
                        // Parameters without regidx match on address alone. Array elements also
                        // need index to equal regidx, so the default "" never matches one.
                        if (string.IsNullOrEmpty(attributeIdx))
                            return param;
                        else
                        {
                            if (index == attributeIdx)
                                return param;
                        }
                    }
                }
            }

            return null;
        }

        // Сравнение атрибута xml и атрибута файла. Нет атрибута или атрибут совпадающие с файлом
        public static bool CompareValue(XAttribute attribute, XAttribute localAttribute)
        {
            // The result is true when either side lacks the attribute; otherwise the values are
            // compared as ordinal, case-sensitive strings.
            return attribute == null
                   || localAttribute == null
                   || attribute.Value == localAttribute.Value;
        }
    }

    /// <summary>
    /// Holds the bounds and the form that GetParamRange parses from a range attribute.
    /// </summary>
    public class Range
    {
        public double Max { get; set; }

        public double Min { get; set; }

        public RangeType Type { get; set; }
    }
}
