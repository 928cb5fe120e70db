/*
 * Writes an object to a JSON file and reads one back with DataContractJsonSerializer, taking the
 * contract from the runtime type of the passed object. Errors while opening, writing or reading
 * the file are caught and printed to the console: Serialize then returns -1 instead of 0, and
 * Deserialize returns the object it was given.
 */
using System;
using System.Runtime.Serialization.Json;
using System.IO;

namespace SharpPlayer
{
    public class JsonSerealizer
    {
       public static int Serialize(object _obj,string _path)
        {
            if(_path.Length == 0)
            {
                Console.WriteLine("Can't serialize " + _obj.GetType().Name + " file " + _path + " error: empty path\r\n");
                return -1;
            }

            DataContractJsonSerializer json = new DataContractJsonSerializer(_obj.GetType());
            
            try
            {
                // FileMode.Create replaces any existing file at this path, so the previous
                // contents are gone once the stream opens.
                using (FileStream fs = new FileStream(_path, FileMode.Create))
                {
                    json.WriteObject(fs, _obj);
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Can't serialize " + _obj.GetType().Name + " file " + _path + " error: "
                    + e.Message + "\r\n"); 
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// The passed object is both the type template and the fallback result, and callers must
        /// cast the returned object back to that type.
        /// </summary>
        public static object Deserialize(object _obj, string _path)
        {
            if (_path.Length == 0)
            {
                Console.WriteLine("Can't deserialize " + _obj.GetType().Name + " file " + _path + " error: empty path\r\n");
                return _obj;
            }

            DataContractJsonSerializer json = new DataContractJsonSerializer(_obj.GetType());

            try
            {
                using (FileStream fs = new FileStream(_path, FileMode.Open))
                {
                    _obj = json.ReadObject(fs);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Can't deserialize " + _obj.GetType().Name + " file " + _path + " error: "
                    + e.Message + "\r\n");
                return _obj;
            }
           return _obj;
        }

    }
}
