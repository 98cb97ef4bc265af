using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Communicator.Model.Notifications;

namespace Communicator.Deserialization
{
  /// <summary>
  /// This class is creating a dictionary which maps the "Notification" value to the right class.
  /// This dictionary is used to determine the right Type to construct when deserializing the json into a Notification
  /// </summary>
  static class NotificationLookup
  {
    /// <summary>
    /// Built once on first use; the assembly scan does not repeat.
    /// </summary>
    public static Lazy<IReadOnlyDictionary<string, Type>> NotificationTypeMappings { get; } =
      new Lazy<IReadOnlyDictionary<string, Type>>(BuildNotificationTypeMappings);

    private static IReadOnlyDictionary<string, Type> BuildNotificationTypeMappings()
    {
      Type[] allTypes = typeof(NotificationLookup).Assembly.GetTypes();

      // The abstract base matches too, but it has no public parameterless constructor, so it drops
      // out.
      IEnumerable<Type> notificationTypes = allTypes.Where(t => typeof(CommunicatorNotification).IsAssignableFrom(t));
      IEnumerable<ConstructorInfo> constructors =
        notificationTypes.Select(type => type.GetConstructor(Type.EmptyTypes)).Where(constructor => constructor != null);

      // An instance of each type is created only to read its name. Two types sharing a name,
      // compared without regard to case, make ToDictionary throw.
      Dictionary<string, Type> dictionary =
        constructors.Select(constructor => constructor.Invoke(new object[] {}))
          .Cast<CommunicatorNotification>()
          .ToDictionary(notification => notification.Notification, notification => notification.GetType(),
            StringComparer.OrdinalIgnoreCase);
      return dictionary;
    }
  }
}
