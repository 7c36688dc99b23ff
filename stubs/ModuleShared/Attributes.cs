// Stand-in for AMP's SDK (ModuleShared): the attributes that the module puts on its settings and methods.
using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Field)]
    public class WebSettingAttribute : Attribute
    {
        public WebSettingAttribute(string name, string description, string friendlyNameKey = null, string dataTypeOverride = null, string fieldTag = null)
        {
            FriendlyNameKey = friendlyNameKey;
        }

        /// <summary>
        /// The name that the game itself knows the setting by, or null for a setting the game is not given
        /// </summary>
        public string FriendlyNameKey { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ProvisionSettingAttribute : Attribute
    {
        public ProvisionSettingAttribute(string name)
        {
        }

        public object Default { get; set; }
        public string ProvisionFieldTag { get; set; }
        public string RetrievalStringFormat { get; set; }
        public string DisplayStringFormat { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RelatedSettingAttribute : Attribute
    {
        public RelatedSettingAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringSelectionSourceAttribute : Attribute
    {
        public StringSelectionSourceAttribute(Type type, string member)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(bool encrypted)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute : Attribute
    {
        public ScheduleableTaskAttribute(string description)
        {
        }
    }

    /// <summary>
    /// Marks a method that AppServerBase.ProcessOutput offers each line of output to
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerAttribute : Attribute
    {
        public MessageHandlerAttribute(string pattern)
        {
            Pattern = pattern;
        }

        public string Pattern { get; }

        /// <summary>
        /// Handlers with a lower priority are offered a line first
        /// </summary>
        public int Priority { get; set; }
    }
}
