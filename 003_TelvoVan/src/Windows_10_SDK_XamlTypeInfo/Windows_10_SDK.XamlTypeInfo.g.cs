namespace TelvoVan.Windows_10_SDK_XamlTypeInfo
{
    [global::System.Runtime.CompilerServices.SpecialName]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks","14.0.0.0")]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.Version(167903238u)]
    [global::Windows.Foundation.Metadata.Activatable(167903238u)]
    internal sealed class XamlMetadataProvider : global::Windows.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private XamlTypeInfoProvider _provider;

        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            if (_provider == null)
            {
                _provider = new XamlTypeInfoProvider();
            }
            return _provider.GetXamlTypeByType(type);
        }

        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            if (_provider == null)
            {
                _provider = new XamlTypeInfoProvider();
            }
            return _provider.GetXamlTypeByName(fullName);
        }

        public global::Windows.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Windows.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}

namespace TelvoVan.Windows_10_SDK_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks"," 14.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.Dictionary<string, global::Windows.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new global::System.Collections.Generic.Dictionary<string, global::Windows.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<global::System.Type, global::Windows.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType = new global::System.Collections.Generic.Dictionary<global::System.Type, global::Windows.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<string,global::Windows.UI.Xaml.Markup.IXamlMember> _xamlMembers = new global::System.Collections.Generic.Dictionary<string,global::Windows.UI.Xaml.Markup.IXamlMember>();

        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Windows.UI.Xaml.Markup.IXamlType xamlType;
            if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
            {
                return xamlType;
            }
            int typeIndex = LookupTypeIndexByType(type);
            if (typeIndex != -1)
            {
                xamlType = CreateXamlType(typeIndex);
            }
            if (xamlType != null)
            {
                _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
            }
            return xamlType;
        }

        public global::Windows.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return null;

            global::Windows.UI.Xaml.Markup.IXamlType xamlType;
            if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
            {
                return xamlType;
            }
            int typeIndex = LookupTypeIndexByName(typeName);
            if (typeIndex != -1)
            {
                xamlType = CreateXamlType(typeIndex);
            }
            if (xamlType != null)
            {
                _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
            }
            return xamlType;
        }

        public global::Windows.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if(string.IsNullOrEmpty(longMemberName))
                return null;

            global::Windows.UI.Xaml.Markup.IXamlMember xamlMember;
            if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
            {
                return xamlMember;
            }

            xamlMember = CreateXamlMember(longMemberName);
            if (xamlMember != null)
            {
                _xamlMembers.Add(longMemberName, xamlMember);
            }
            return xamlMember;
        }

        private string[] _typeNameTable;
        private global::System.Type[] _typeTable;

        private void InitTypeTables()
        {
            global::System.Type[] allTypeTable = new global::System.Type[7];
            string[] allTypeNameTable = new string[7];

            allTypeNameTable[0] = "TelvoVan.InterstitialUserControl";
            allTypeTable[0] = typeof(global::TelvoVan.InterstitialUserControl);
            allTypeNameTable[1] = "Windows.UI.Xaml.Controls.UserControl";
            allTypeTable[1] = typeof(global::Windows.UI.Xaml.Controls.UserControl);
            allTypeNameTable[2] = "TelvoVan.AdControl";
            allTypeTable[2] = typeof(global::TelvoVan.AdControl);
            allTypeNameTable[3] = "Windows.UI.Xaml.Controls.Control";
            allTypeTable[3] = typeof(global::Windows.UI.Xaml.Controls.Control);
            allTypeNameTable[4] = "Boolean";
            allTypeTable[4] = typeof(bool);
            allTypeNameTable[5] = "String";
            allTypeTable[5] = typeof(string);
            allTypeNameTable[6] = "Int32";
            allTypeTable[6] = typeof(int);

            _typeNameTable = allTypeNameTable;
            _typeTable = allTypeTable;
        }

        private int LookupTypeIndexByName(string typeName)
        {
            if(_typeNameTable == null)
            {
                InitTypeTables();
            }

            for(int i=0; i<_typeNameTable.Length; i++)
            {
                if(string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type)
        {
            if(_typeTable == null)
            {
                InitTypeTables();
            }
            for(int i=0; i<_typeTable.Length; i++)
            {
                if(type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }


        private object Activate_2_AdControl() { return new global::TelvoVan.AdControl(); }

        private global::Windows.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlSystemBaseType xamlType = null;
            global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type type = _typeTable[typeIndex];

            switch (typeIndex)
            {

            case 0:  //  TelvoVan.InterstitialUserControl
                userType = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.UserControl"));
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 1:  //  Windows.UI.Xaml.Controls.UserControl
                xamlType = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 2:  //  TelvoVan.AdControl
                userType = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Windows.UI.Xaml.Controls.Control"));
                userType.Activator = Activate_2_AdControl;
                userType.AddMemberName("CollapseOnError");
                userType.AddMemberName("AutoSize");
                userType.AddMemberName("AdSize");
                userType.AddMemberName("ResetConfig");
                userType.AddMemberName("AppKey");
                userType.AddMemberName("AdUnitId");
                userType.AddMemberName("IsTest");
                userType.AddMemberName("IsAnimationEnabled");
                userType.AddMemberName("RefreshInterval");
                userType.SetIsLocalType();
                xamlType = userType;
                break;

            case 3:  //  Windows.UI.Xaml.Controls.Control
                xamlType = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 4:  //  Boolean
                xamlType = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 5:  //  String
                xamlType = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 6:  //  Int32
                xamlType = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            }
            return xamlType;
        }

        private object get_0_AdControl_CollapseOnError(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.CollapseOnError;
        }
        private void set_0_AdControl_CollapseOnError(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.CollapseOnError = (bool)Value;
        }

        private object get_1_AdControl_AutoSize(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.AutoSize;
        }
        private void set_1_AdControl_AutoSize(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.AutoSize = (bool)Value;
        }

        private object get_2_AdControl_AdSize(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.AdSize;
        }
        private void set_2_AdControl_AdSize(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.AdSize = (string)Value;
        }

        private object get_3_AdControl_ResetConfig(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.ResetConfig;
        }
        private void set_3_AdControl_ResetConfig(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.ResetConfig = (bool)Value;
        }

        private object get_4_AdControl_AppKey(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.AppKey;
        }
        private void set_4_AdControl_AppKey(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.AppKey = (string)Value;
        }

        private object get_5_AdControl_AdUnitId(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.AdUnitId;
        }
        private void set_5_AdControl_AdUnitId(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.AdUnitId = (string)Value;
        }

        private object get_6_AdControl_IsTest(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.IsTest;
        }
        private void set_6_AdControl_IsTest(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.IsTest = (bool)Value;
        }

        private object get_7_AdControl_IsAnimationEnabled(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.IsAnimationEnabled;
        }
        private void set_7_AdControl_IsAnimationEnabled(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.IsAnimationEnabled = (bool)Value;
        }

        private object get_8_AdControl_RefreshInterval(object instance)
        {
            var that = (global::TelvoVan.AdControl)instance;
            return that.RefreshInterval;
        }
        private void set_8_AdControl_RefreshInterval(object instance, object Value)
        {
            var that = (global::TelvoVan.AdControl)instance;
            that.RefreshInterval = (int)Value;
        }

        private global::Windows.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember xamlMember = null;

            switch (longMemberName)
            {

            case "TelvoVan.AdControl.CollapseOnError":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "CollapseOnError", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_AdControl_CollapseOnError;
                    xamlMember.Setter = set_0_AdControl_CollapseOnError;
                }
                break;

            case "TelvoVan.AdControl.AutoSize":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "AutoSize", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_1_AdControl_AutoSize;
                    xamlMember.Setter = set_1_AdControl_AutoSize;
                }
                break;

            case "TelvoVan.AdControl.AdSize":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "AdSize", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_2_AdControl_AdSize;
                    xamlMember.Setter = set_2_AdControl_AdSize;
                }
                break;

            case "TelvoVan.AdControl.ResetConfig":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "ResetConfig", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_3_AdControl_ResetConfig;
                    xamlMember.Setter = set_3_AdControl_ResetConfig;
                }
                break;

            case "TelvoVan.AdControl.AppKey":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "AppKey", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_4_AdControl_AppKey;
                    xamlMember.Setter = set_4_AdControl_AppKey;
                }
                break;

            case "TelvoVan.AdControl.AdUnitId":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "AdUnitId", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_5_AdControl_AdUnitId;
                    xamlMember.Setter = set_5_AdControl_AdUnitId;
                }
                break;

            case "TelvoVan.AdControl.IsTest":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "IsTest", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_AdControl_IsTest;
                    xamlMember.Setter = set_6_AdControl_IsTest;
                }
                break;

            case "TelvoVan.AdControl.IsAnimationEnabled":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "IsAnimationEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_AdControl_IsAnimationEnabled;
                    xamlMember.Setter = set_7_AdControl_IsAnimationEnabled;
                }
                break;

            case "TelvoVan.AdControl.RefreshInterval":
                {
                    global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType userType = (global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlUserType) GetXamlTypeByName("TelvoVan.AdControl");
                    xamlMember = new global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlMember(this, "RefreshInterval", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_AdControl_RefreshInterval;
                    xamlMember.Setter = set_8_AdControl_RefreshInterval;
                }
                break;
            }
            return xamlMember;
        }
    }
}

namespace TelvoVan.Windows_10_SDK_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks"," 14.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal class XamlSystemBaseType : global::Windows.UI.Xaml.Markup.IXamlType
    {
        string _fullName;
        global::System.Type _underlyingType;

        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            _fullName = fullName;
            _underlyingType = underlyingType;
        }

        public string FullName { get { return _fullName; } }

        public global::System.Type UnderlyingType
        {
            get
            {
                return _underlyingType;
            }
        }

        public virtual global::Windows.UI.Xaml.Markup.IXamlType BaseType
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual global::Windows.UI.Xaml.Markup.IXamlMember ContentProperty
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual global::Windows.UI.Xaml.Markup.IXamlMember GetMember(string name)
        {
            throw new global::System.NotImplementedException();
        }

        public virtual bool IsArray
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual bool IsCollection
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual bool IsConstructible
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual bool IsDictionary
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual bool IsMarkupExtension
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual bool IsBindable
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual bool IsReturnTypeStub
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual bool IsLocalType
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual global::Windows.UI.Xaml.Markup.IXamlType ItemType
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual global::Windows.UI.Xaml.Markup.IXamlType KeyType
        {
            get
            {
                throw new global::System.NotImplementedException();
            }
        }

        public virtual object ActivateInstance()
        {
            throw new global::System.NotImplementedException();
        }

        public virtual void AddToMap(object instance, object key, object item)
        {
            throw new global::System.NotImplementedException();
        }

        public virtual void AddToVector(object instance, object item)
        {
            throw new global::System.NotImplementedException();
        }

        public virtual void RunInitializer()
        {
            throw new global::System.NotImplementedException();
        }

        public virtual object CreateFromString(string input)
        {
            throw new global::System.NotImplementedException();
        }
    }
}

namespace TelvoVan.Windows_10_SDK_XamlTypeInfo
{
    internal delegate object Activator();
    internal delegate object Getter(object instance);
    internal delegate void Setter(object instance, object value);

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal class XamlUserType : global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlSystemBaseType
    {
        global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlTypeInfoProvider _provider;
        global::Windows.UI.Xaml.Markup.IXamlType _baseType;
        bool _isLocalType;
        global::System.Collections.Generic.List<string> _memberNames = new global::System.Collections.Generic.List<string>();

        public XamlUserType(global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlTypeInfoProvider provider, string fullName, global::System.Type fullType, global::Windows.UI.Xaml.Markup.IXamlType baseType)
            : base(fullName, fullType)
        {
            _provider = provider;
            _baseType = baseType;
        }

        public Activator Activator { get; set; }

        public override global::Windows.UI.Xaml.Markup.IXamlType BaseType { get { return _baseType; } }

        public override bool IsConstructible { get { return Activator != null; } }

        public override bool IsLocalType { get { return _isLocalType; } }

        public override global::Windows.UI.Xaml.Markup.IXamlMember GetMember(string name)
        {
            return _memberNames.Contains(name) ? _provider.GetMemberByLongName(FullName + "." + name) : null;
        }

        public override object ActivateInstance()
        {
            return Activator();
        }

        public void SetIsLocalType()
        {
            _isLocalType = true;
        }

        public void AddMemberName(string shortName)
        {
            _memberNames.Add(shortName);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal class XamlMember : global::Windows.UI.Xaml.Markup.IXamlMember
    {
        global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlTypeInfoProvider _provider;
        string _typeName;
        bool _isDependencyProperty;

        public XamlMember(global::TelvoVan.Windows_10_SDK_XamlTypeInfo.XamlTypeInfoProvider provider, string name, string typeName)
        {
            _provider = provider;
            Name = name;
            _typeName = typeName;
        }

        public string Name { get; }

        public Getter Getter { get; set; }

        public Setter Setter { get; set; }

        public void SetIsDependencyProperty()
        {
            _isDependencyProperty = true;
        }

        public bool IsAttachable { get { return false; } }

        public bool IsDependencyProperty { get { return _isDependencyProperty; } }

        public bool IsReadOnly { get { return Setter == null; } }

        public global::Windows.UI.Xaml.Markup.IXamlType TargetType { get { return null; } }

        public global::Windows.UI.Xaml.Markup.IXamlType Type { get { return _provider.GetXamlTypeByName(_typeName); } }

        public object GetValue(object instance)
        {
            return Getter(instance);
        }

        public void SetValue(object instance, object value)
        {
            Setter(instance, value);
        }
    }
}
