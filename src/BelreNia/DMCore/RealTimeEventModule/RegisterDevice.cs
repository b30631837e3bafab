/*
 * Data-contract types for a device registration message. A root object holds registration details
 * (timestamp and nonce) and an identity (anonymous user, device and client agent ids). Empty
 * namespaces make the elements carry no XML namespace.
 */
using System;
using System.Runtime.Serialization;

namespace BelreNia.DMCore.RealTimeEventModule
{
    [DataContract(Name = "registerDevice", Namespace = "")]
    public sealed class RegisterDevice
    {
        [DataMember(Name = "registration", EmitDefaultValue = false)]
        public Registration RegistrationDetails { get; set; }

        [DataMember(Name = "identity", EmitDefaultValue = false)]
        public UserIdentity Identity { get; set; }
    }
    [DataContract(Name = "registration", Namespace = "")]
    public sealed class Registration
    {
        [DataMember(Name = "timeStamp", EmitDefaultValue = false)]
        public String Timestamp { get; set; }

        [DataMember(Name = "cnonce", EmitDefaultValue = false)]
        public String Nonce { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so data-contract serialization of this class leaves it out.
        /// </summary>
        public String ApiKey { get; set; }
    }

    [DataContract(Name = "identity", Namespace = "")]
    public sealed class UserIdentity
    {
        /// <summary>
        /// EmitDefaultValue is true here, so Guid.Empty is still written, whereas an empty
        /// ClientAgentId is left out.
        /// </summary>
        [DataMember(Name = "anonUserId", EmitDefaultValue = true)]
        public Guid AnonymousUserId { get; set; }

        [DataMember(Name = "anonDeviceId", EmitDefaultValue = false)]
        public String AnonymousDeviceId { get; set; }

        [DataMember(Name = "clientAgentId", EmitDefaultValue = false)]
        public Guid ClientAgentId { get; set; }

    }
}
