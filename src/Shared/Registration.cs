/*
 * A dated registration with an integer type and slots for a worker registration and a tool
 * registration.
 */
using System;

namespace ProjectHours.Shared
{
    public class Registration
    {
        public int RegistrationType { get; set; }
        public DateTime RegistrationDate { get; set; }
        public WorkerRegistration WorkerRegistration { get; set; }
        public ToolRegistration ToolRegistration { get; set; }
    }
}
