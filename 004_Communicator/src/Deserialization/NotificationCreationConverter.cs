/*
 * Converts a JSON object into the matching CommunicatorNotification subclass for Newtonsoft.Json.
 * ReadJson loads the object and reads its notification field. It looks that name up in
 * NotificationLookup's case-insensitive map and builds the class with its parameterless
 * constructor. It then fills the class's settable properties from the same JSON. A missing or
 * unknown name raises NotificationNotSupported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communicator.Deserialization.Exceptions;
using Communicator.Model.Notifications;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Communicator.Deserialization
{
  /// <summary>
  /// This class takes care of deserializing the json into the right Notification type
  /// </summary>
  class NotificationCreationConverter : CustomCreationConverter<CommunicatorNotification>
  {
    /// <summary>
    /// Holds the lower-cased name notification, which is the JSON key read below.
    /// </summary>
    private static readonly string Notification = nameof(Notification).ToLower();

    public override CommunicatorNotification Create(Type objectType)
    {
      // The base converter's ReadJson would call Create, but this override never does, so no path
      // here needs it.
      throw new NotSupportedException("Notifications are created from their json in ReadJson.");
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      JObject jObject = JObject.Load(reader);
      CommunicatorNotification notification = CreateCommunicatorNotification(jObject);
      // Load consumed the original reader, so Populate gets a fresh reader over the loaded object.
      serializer.Populate(jObject.CreateReader(), notification);
      return notification;
    }

    private CommunicatorNotification CreateCommunicatorNotification(JObject jObject)
    {
      string notificationTypeValue = (string)jObject.GetValue(Notification, StringComparison.OrdinalIgnoreCase);
      IReadOnlyDictionary<string, Type> mappings = NotificationLookup.NotificationTypeMappings.Value;
      // Both the key lookup and the map ignore case, so a value such as CALLBYEMAIL still matches
      // the callByEmail class.
      if (notificationTypeValue == null || !mappings.ContainsKey(notificationTypeValue))
      {
        throw new NotificationNotSupported(notificationTypeValue, jObject.ToString());
      }
      Type notificationType = mappings[notificationTypeValue];
      return (CommunicatorNotification)Activator.CreateInstance(notificationType);
    }
  }
}
