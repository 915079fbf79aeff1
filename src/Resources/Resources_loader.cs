/*
 * Turns the children of a libs XML element into Resource objects, one for each recognised element
 * name, and reads their url, dir, md5 and index attributes. UpdateAsync then goes through that
 * list in order on one lowest-priority thread and updates each resource that reports it is out of
 * date. Exceptions are swallowed one resource at a time, so one failure does not stop the rest.
 * The caller gets no signal of success or of completion.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace Launcher_vellelix.Resources
{
    /// <summary>
    /// Ressources du listing (élément libs) : une ressource par élément enfant, mises à jour en tâche de fond.
    /// </summary>
    public class Resources_loader
    {
        List<Resource> resources = new List<Resource>();

        public Resources_loader(XmlNode node)
        {
            // Text and comment nodes have names such as "#text", so they fall through the switch
            // just like unknown elements.
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name)
                {
                    case "amazonaws":
                        resources.Add(new Resources_amazonaws(getParam(child, "url"), getParam(child, "dir")));
                        break;
                    case "copy":
                        resources.Add(new Resources_copy(getParam(child, "url"), getParam(child, "dir"), getParam(child, "md5")));
                        break;
                    case "extract":
                        resources.Add(new Resources_extract(getParam(child, "url"), getParam(child, "dir"), getParam(child, "md5")));
                        break;
                    case "assets_index":
                        resources.Add(Resources_assets_index.getResource(getParam(child, "url"), getParam(child, "dir"), getParam(child, "index")));
                        break;
                }
            }
        }

        static string getParam(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            // A missing attribute gives null, which is passed on to the constructor as is; for
            // example, amazonaws has no md5.
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Mise à jour asynchrone des ressources qui ne sont pas à jour
        /// </summary>
        public void UpdateAsync()
        {
            // A new Thread is a foreground thread by default, so it keeps the process alive until
            // every resource has been tried.
            Thread update_thread = new Thread(new ThreadStart(Update));
            update_thread.Priority = ThreadPriority.Lowest;
            update_thread.Name = "Update Resources";
            update_thread.Start();
        }

        void Update()
        {
            foreach (Resource resource in resources)
            {
                try
                {
                    if (!resource.IsUpdated)
                    {
                        resource.Update();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
