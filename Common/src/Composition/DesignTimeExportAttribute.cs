using System;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace Common.Composition
{
    /// <summary>
    ///	Marks a ViewModel, which should also be visible when you are in design time.
    ///	By default ViewModels and Views are not exported when the application is in design time.
    /// (If the application is run inside the WAF solution.)
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class DesignTimeExportAttribute : ExportAttribute
    {
        /// <summary>
        /// Every constructor sets DesignTime to false, so an export is visible at design time only
        /// when DesignTime = true is set explicitly.
        /// </summary>
        public DesignTimeExportAttribute()
        {
            DesignTime = false;
        }

        public DesignTimeExportAttribute(Type contractType)
            : base(contractType)
        {
            DesignTime = false;
        }

        public DesignTimeExportAttribute(string contractName)
            : base(contractName)
        {
            DesignTime = false;
        }

        public DesignTimeExportAttribute(string contractName, Type contractType)
            : base(contractName, contractType)
        {
            DesignTime = false;
        }

        /// <summary>
        /// Exposed as MEF export metadata because the class is marked with MetadataAttribute.
        /// </summary>
        [DefaultValue(false)]
        public bool DesignTime { get; set; }
    }
}
