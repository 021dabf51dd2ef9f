using Godot;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace Renvelin {
    
    /// <summary>
    /// Marks a field to be written by SaveTree and read back by LoadTree.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class Storage : Attribute {
        private const bool PRINT_FILE_PATHS = false;
        
        /// <summary>
        /// Used only when the key is missing and Optional is true. A non-null default goes through
        /// the same load parsing as saved data, so it must be in saved form, e.g. a key string for
        /// a StoreKey field.
        /// </summary>
        public object DefaultValue {get; set;}
        /// <summary>
        /// When false, a missing key makes LoadTree throw.
        /// </summary>
        public bool Optional {get;set;}
        /// <summary>
        /// When set, this name replaces the field name as the key on both save and load, so a field
        /// can be renamed in code while files with the old key still load.
        /// </summary>
        public string LegacyName {get; set;}
        
        /// <summary>
        /// Builds a dictionary of one object's stored fields, converting nested values.
        /// doBeforeSave runs first so it can update fields before they are read.
        /// </summary>
        public static Godot.Collections.Dictionary<string,object> SaveTree(Saveable root) {
            Godot.Collections.Dictionary<string,object> savedObject = new Godot.Collections.Dictionary<string,object>();
            root.doBeforeSave();
            
            // Checking if type is (inherits from Node) - This is to gather its file path is so we can reload it later
            var type = root.GetType();
            if (typeof(Godot.Node).IsAssignableFrom(type)) {
                var gdNode = (Godot.Node)root;
                // LoadTree instances a node from this scene path instead of calling a constructor.
                savedObject.Add("scenefilename",gdNode.Filename);
            }
            
            // This returns fields declared on this type and non-private inherited ones, but not
            // private fields of base classes, so those are never saved.
            foreach (FieldInfo fieldInfo in type.GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                
                // Checking it has an attribute with Storage - Since we control that all objects with this inherit from
                //  Saveable Class we only need to check if they have the storage Attribute.
                Attribute attr = Attribute.GetCustomAttribute(fieldInfo,typeof(Storage));
                
                if (attr != null) {
                    string fieldName = fieldInfo.Name;
                    
                    // We want to see if there is a legacy name for reference if we cannot find default name
                    PropertyInfo customBoolProp = typeof(Storage).GetProperty("LegacyName");
                    if (customBoolProp != null) {
                        // Get the value from 'attribute'
                        object value = customBoolProp.GetValue(attr);
                        if (value != null) {
                            // If this property interface exists and also isn't null (it's optional).
                            fieldName = (String)value;
                        }
                    }
                    object valueParsed = convertToSaveableFormatRecursive(fieldInfo.GetValue(root),fieldInfo.FieldType);
                    // Each key must be unique per object; a LegacyName equal to another stored
                    // field's name gives the same key twice.
                    savedObject.Add(fieldName,valueParsed);
                }
            }
            
            return savedObject;
        }
        
        
        // This is dude as a separate function because we can't override FieldInfo and /SetValue Can't be overriden. 
        // - Not saving to the field in question e.g. fieldInfo.SetValue(value) to ensure we aren't modifying it.
        public static object convertToSaveableFormatRecursive(object value, System.Type expectedType) {
            if (value == null) {
                return null;
            } 
            var valueTargetType = value.GetType();
            
            if (typeof(StoreKey).IsAssignableFrom(valueTargetType)) {
                StoreKey key = ((StoreKey) value);
                return key.toKey();
            } 
            else if (value is Saveable valueSaveable) { 
                return SaveTree(valueSaveable);
            } 
            else if (valueTargetType.IsGenericType && valueTargetType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
                //This is similiar to my work in GD Script to handle this requirment ergo I think it's optimal :) - via Godot
                var dict = ((IDictionary) value);
                // Only an exact Dictionary<,> matches; subclasses and other collection types fall
                // through and are returned unconverted.
                var stuffToReturn = new Godot.Collections.Dictionary<string, object>();
                
                foreach (var i in dict.Keys) {
                    // Keys go through the same conversion and must then be strings: string and
                    // StoreKey keys work, but an int key makes the cast below throw.
                    var newKey = convertToSaveableFormatRecursive(i, i.GetType());
                    var valueToSave = dict[i];
                    
                    // A null value is stored as null, and loads back as null.
                    
                    var newValue = convertToSaveableFormatRecursive(valueToSave, valueToSave?.GetType());
                    
                    stuffToReturn.Add((string) newKey, newValue);
                }
                
                return stuffToReturn;
            }
            else if (valueTargetType.IsGenericType && valueTargetType.GetGenericTypeDefinition() == typeof(List<>)) {
                //This is similiar to my work in GD Script to handle this requirment ergo I think it's optimal :) - via Godot
                
                var asList = ((IList) value);
                // Elements are converted against the list's element type, so a List<ulong> stores
                // strings.
                var genericArgType = valueTargetType.GetGenericArguments()[0];
                
                var stuffToReturn = new Godot.Collections.Array();
                foreach (var i in asList) { 
                    var valueToSave = convertToSaveableFormatRecursive(i, genericArgType);
                    stuffToReturn.Add(valueToSave);
                }
                
                return stuffToReturn;
            }
            else if (valueTargetType.IsArray) {
                //This is similiar to my work in GD Script to handle this requirment ergo I think it's optimal :) - via Godot
                var typeOfArray = valueTargetType.GetElementType();
                var asArray = (IEnumerable)value;
                
                var stuffToReturn = new Godot.Collections.Array();
                foreach (var i in asArray) {
                    var newValue = convertToSaveableFormatRecursive(i, typeOfArray);
                    stuffToReturn.Add(newValue);
                }
                
                return stuffToReturn;
            }
            else if(expectedType == typeof(UInt64)) {
                return value.ToString() ?? "";
            }
            
            return value;
        }
        
        /// <summary>
        /// Rebuilds an object of dataType from a dictionary made by SaveTree, or returns null for
        /// null data. The type needs a parameterless constructor unless it is a Node. It must
        /// implement Saveable, since doAfterLoad is invoked on it at the end.
        /// </summary>
        public static object LoadTree(System.Collections.IDictionary data, System.Type dataType) {
            if (data == null) return null;
            
            object obj;
            
            // We are checking if the type is a node and if so then loading the filename -- Never actually tested this
            if (typeof(Godot.Node).IsAssignableFrom(dataType)) {
                obj = Godot.ResourceLoader.Load<Godot.PackedScene>((string) data["scenefilename"]).Instance();
            } else {
                obj = Activator.CreateInstance(dataType);
            }
            
            foreach (FieldInfo fieldInfo in dataType.GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {

                Attribute attr = Attribute.GetCustomAttribute(fieldInfo,typeof(Storage));
                
                string fieldName = fieldInfo.Name;
                
                if (attr != null) {
                    
                    // We want to see if there is a legacy name for reference if we cannot find default name
                    PropertyInfo customBoolProp = typeof(Storage).GetProperty("LegacyName");
                    if (customBoolProp != null) {
                        // Get the value from 'attribute'
                        object value = customBoolProp.GetValue(attr);
                        if (value != null) {
                            // If this property interface exists and also isn't null (it's optional).
                            fieldName = (String)value;
                        }
                    }
                    
                    // Checking if the fieldname can be found in the data
                    bool containsKey = false;
                    // Every key is cast to string, so data with a non-string key throws here.
                    foreach (object key in data.Keys) {
                        if ((string) key == fieldName) {
                            containsKey = true;
                            break;
                        }
                    }
                    
                    object objectInDictionary = null;
                    
                    // If the key is legimitately not contained then
                    if (!containsKey) {
                        // Here we don't have this saved and now we have a few options
                        //   1. We can throw an exception saying we failed to load..
                        //   2. We want to keep track of an attribute saying this value can be null and we don't do anything
                        //   3. We want to keep track of an attribute saying this value can be defaulted to some other value, eg empty list?
                        
                        PropertyInfo optionalPtr = typeof(Storage).GetProperty("DefaultValue");
                        // DefaultValue is null unless set, so an Optional field without one loads
                        // as null.
                        object defaultValue = optionalPtr.GetValue(attr);
                        
                        bool isOptional = (bool) typeof(Storage).GetProperty("Optional").GetValue(attr);
                        
                        if (isOptional) {
                            // We need to actually keep track of the object - (Dependant on null/default or some other default?)
                            objectInDictionary = defaultValue;
                        } else {
                            // Literally just break here if we aren't allowing default is that true?
                            throw new Exception("Couldn't load object of type '" + dataType.Name + "' missing field: '" + fieldName + "'");
                        }
                    } else {
                        // Owner Note - We could load null and by this is the same as the not containsKey, but we can't set the value otherwise.
                        objectInDictionary = data[fieldName];
                    }
                    
                    // Null is set directly because parsing starts with value.GetType().
                    if (objectInDictionary == null) {
                        // It's either defaulted to null or it's really null, So we just want to set the fieldInfo as null here
                        fieldInfo.SetValue(obj,null);
                    } else {
                        try {
                            object parsedObject = parseTypeForLoadingGenericRecursive(objectInDictionary,fieldInfo.FieldType);
                            fieldInfo.SetValue(obj,parsedObject);
                        } catch (Exception e)  {
                            // Nested failures chain as inner exceptions, so the full type and
                            // field path can be read from the chain.
                            throw new Exception("Can't load: '" + dataType.Name + "." + fieldInfo.Name + "'", e);
                        }
                    }
                }
            }
            // Set the object in question - We do that after we try to set all the fields in question.
            var afterLoad = typeof(Saveable).GetMethod("doAfterLoad");
            // The caller gets doAfterLoad's return value rather than obj, so it may hand back a
            // different object.
            return afterLoad.Invoke(obj,new object[]{});
        }
        
        // Type can be acquired via fieldInfo easily which is what we want to be on the level of setting!
        public static object parseTypeForLoadingGenericRecursive(object value, Type valueTargetType) {
            
            // If everything works the valueTargetType != value.GetType()
            var valueSourceType = value.GetType();
            
            // Converts a parsed JSON value back to valueTargetType, the declared type at that
            // spot; value must not be null. StoreKeys are built with their parameterless
            // constructor and filled by fromKey from the toKey string, e.g. "2x1x0x0x0" for a
            // GameCategory.
            if (typeof(StoreKey).IsAssignableFrom(valueTargetType)) {
                var typeValue = (StoreKey) Activator.CreateInstance(valueTargetType);
                
                if (!(value is string)) { 
                    Godot.GD.Print("DEBUG HERE");
                }
                
                typeValue.fromKey((string) value);
                return typeValue;
            }
            else if (typeof(Saveable).IsAssignableFrom(valueTargetType) && valueSourceType == typeof(Godot.Collections.Dictionary)) {
                // Only a Godot dictionary is rebuilt as a Saveable; any other source type falls
                // through and is returned as it is.
                return LoadTree((Godot.Collections.Dictionary) value, valueTargetType);
            } 
            else if (valueTargetType.IsGenericType && valueTargetType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
                //This is similiar to my work in GD Script to handle this requirment ergo I think it's optimal :) - via Godot
                
                // You can do *hacky stuff* here by having Pre-calculated valueTargetType lists for Dictionary & List
                //   But there is no real point to this honestly just the extra statement isn't that heavy for an already heavy process.
                var keyType = valueTargetType.GetTypeInfo().GenericTypeArguments[0];
                // Keys are parsed with the key type, so a Dictionary<GameCategory, int> gets its
                // keys back from key strings.
                var valueType = valueTargetType.GetTypeInfo().GenericTypeArguments[1];
                
                var thing = (System.Collections.IDictionary) Activator.CreateInstance(valueTargetType);
                
                //We should expect this to be a dictionary
                var dictValue = value as Godot.Collections.Dictionary;
                if (dictValue == null) {
                    // Throw exception we expected a dictionary.
                    throw new Exception("Expected Dictionary got null");
                }
                
                foreach (var k in dictValue.Keys) {
                    var key = parseTypeForLoadingGenericRecursive(k, keyType);
                    var itemValue = dictValue[k] == null ? null : parseTypeForLoadingGenericRecursive(dictValue[k],valueType);
                    
                    thing.Add(key,itemValue);
                }
                
                return thing;
            }
            else if (valueTargetType.IsGenericType && valueTargetType.GetGenericTypeDefinition() == typeof(List<>)) {
                var childArrayType = valueTargetType.GetTypeInfo().GenericTypeArguments[0];
                var genericArgType = valueTargetType.GetGenericArguments()[0];
                
                // Litterally impossible other than someone changes this to a IDictionary or some other collection that'll crash this function
                if (childArrayType != genericArgType) {
                    throw new Exception("ASSUMPTION THAT THESE STATEMENTS ARE EQUAL IS WRONG");
                }
                
                var thingToCast = (System.Collections.IList) Activator.CreateInstance(valueTargetType);
                // The saved form must be a Godot array; anything else makes this cast throw.
                foreach (object o in (Godot.Collections.Array)value) {
                    var objectToAdd = parseTypeForLoadingGenericRecursive(o,genericArgType);
                    
                    thingToCast.Add(objectToAdd);
                }
                
                return thingToCast;
            }
            else if (valueTargetType.IsArray) {
                // This whole thing is so sketchy seems to work though
                var arrayAsIList = (Godot.Collections.Array) value;
                var type = valueTargetType.GetElementType();
                // Sized from the saved count and filled by position, so element order is kept.
                var arrayToSend = System.Array.CreateInstance(type,arrayAsIList.Count);
                
                int count = 0;
                foreach (object o in arrayAsIList) {
                    var itemTypeOverride = parseTypeForLoadingGenericRecursive(o,type);
                    arrayToSend.SetValue(itemTypeOverride,count);
                    count++;
                }
                
                return arrayToSend;
            }
            else if (valueTargetType == typeof(int)) {
                // JSON numbers arrive as doubles; Convert.ToInt32 rounds to the nearest integer,
                // so 3.0 becomes 3.
                return System.Convert.ToInt32(value);
            }
            else if (valueTargetType == typeof(UInt64)) {
                // Reads the decimal string written on save, e.g. "18446744073709551615".
                return System.Convert.ToUInt64(value);
            }
            
            // Other types, such as float, bool or string, keep the parsed JSON value, so the field
            // type must accept it. A double cannot be set into a long field, for example.
            return value;
        }
        
        public static void saveToFile<T>(string filename, T objectToSave) where T : Saveable {
            // The text is built before the file is opened, so a save that throws leaves the old
            // file as it was.
            string text = saveToString(objectToSave);
            File file = new File();
            file.Open("user://" + filename + ".save", File.ModeFlags.Write);
            
            file.StoreLine(text);
            file.Close();
        }
        
        public static void deleteFile(string filename) {
            Directory dir = new Directory();
            
            // File may not have existed before so if it already doesn't technically this was successful
            if (dir.FileExists("user://" + filename + ".save")) {
                var err = dir.Remove("user://" + filename + ".save");
                if (err != Error.Ok) {
                    throw new Exception("Unable to remove file: " + "Error " + err.ToString());
                }
            }
        }
        
        public static string saveToString<T>(T objectToSave) where T : Saveable {
            return Godot.JSON.Print(SaveTree(objectToSave));
        }
        
        // Raw data is for loading personal information that doesn't need to be sent somewhere
        // i.e. current level stuff, or nakama config file.. if that needs to be in the cloud it needs to be parsed from this format..
        public static   T loadFromFileRaw<T>(string filename) where T : class {
            // Returns null when the file is missing or when loading it throws; the exception is
            // only printed.
            File file = new File();
            if (!file.FileExists("user://" + filename + ".save")) {
                return null;
            }
            
            file.Open("user://" + filename + ".save", File.ModeFlags.Read);
            try {
                // true drops carriage returns, so files with Windows line endings read the same.
                return loadFromStringRaw<T>(file.GetAsText(true));
            } catch (Exception e) {
                GD.Print(e);
                return null;
            } finally {
                file.Close();
            }
        }
        
        public static T loadFromStringRaw<T>(string text) where T : class {
            // The text must hold a JSON object at the top level, and T must implement Saveable for
            // LoadTree to finish.
            var jsonLoaded = Godot.JSON.Parse(text);
            var objectLoaded = LoadTree((Godot.Collections.Dictionary) jsonLoaded.Result, typeof(T));
            return (T) objectLoaded;
        }

        public static void dumpFileIntoUserStorage(string filenameWithExtension) {
            File file = new File();
            if (!file.FileExists("user://" + filenameWithExtension)) {
               GD.Print("File '" + filenameWithExtension + "' does not exist.");
               return;
            }
            
            file.Open("user://" + filenameWithExtension, File.ModeFlags.Read);
            string assetText = file.GetAsText(true);
            file.Close();
            
            // Permissions are requested before the downloads folder is written. The results are
            // only printed, and the write is attempted either way.
            var granted = OS.RequestPermissions();
            GD.Print("Permission Granted: " + granted);
            
            var permissions = OS.GetGrantedPermissions();
            GD.Print("Granted Permissions: " + permissions.Length);
            foreach (var permission in permissions) {
                GD.Print(permission);
            }
            
            var path = OS.GetSystemDir(OS.SystemDir.Downloads);
            File sdFile = new File();
            sdFile.Open(path + "/" + filenameWithExtension, File.ModeFlags.Write);
            sdFile.StoreString(assetText);
            sdFile.Close();

            GD.Print("Dumping internal file: " + filenameWithExtension);
            GD.Print("Dumping to: " + path + "/" + filenameWithExtension);
            GD.Print("Contents: " + assetText);
        }

        /// <summary>
        /// Reads a file by name from the downloads folder and returns its raw text, or null when it
        /// can't be opened; loadFromStringRaw can turn that text into an object.
        /// </summary>
        public static string loadFromExternalStorage(string filenameWithExtension) {
            OS.RequestPermissions();
            var path = OS.GetSystemDir(OS.SystemDir.Downloads);
            File file = new File();
            if (file.Open(path + "/" + filenameWithExtension, File.ModeFlags.Read) != Error.Ok) {
                return null;
            }
            string assetText = file.GetAsText(true);
            file.Close();

            GD.Print("Loading external file: " + filenameWithExtension);
            GD.Print("Contents: " + assetText);

            return assetText;
        }
        
    }
}
