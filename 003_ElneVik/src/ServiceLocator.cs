/*
 * Keeps a process-wide map from a Type to one shared instance. The static constructor preregisters
 * the console logger for ILogger; Add registers more instances and GetService looks them up by
 * type.
 */
using System;
using System.Collections.Generic;

namespace ElneVik
{
    public class ServiceLocator
    {
        static ServiceLocator _serviceLocator; 
        static IDictionary<object, object> services;
        static ServiceLocator()
        {
            services = new Dictionary<object, object>();
            services.Add(typeof(Service.ILogger), new Service.ConsoleLogger());
        }

        /// <summary>
        /// Registering the same key twice throws, and this includes ILogger.
        /// </summary>
        public static void Add(object type, object model)
        {
            services.Add(type, model);
        }

        public static T GetService<T>()
        {
            if (_serviceLocator == null)
            {
                _serviceLocator = new ServiceLocator();
            }
            try
            {
                return (T)services[typeof(T)];
            }
            catch (KeyNotFoundException)
            {
                throw new Exception("The requested service is not registered");
            }
        }
    }
}
