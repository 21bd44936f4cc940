/*
 * Routes each location sample to the Tag with the sample's tag id, creating that Tag the first
 * time the id appears, so every tag keeps its own accumulated data between samples. Tags are held
 * in a list that is searched linearly, and no tag is ever removed.
 */
using System;
using System.Collections.Generic;

namespace LocationEngine
{
    class TagManager
    {
        List<Tag> tag_list = new List<Tag>();

        public LocationEstimate EstimateLocation(LocationSample location_sample, 
                                                 LocationEstimator location_estimator)
        {
            ulong id = location_sample.tag_id;

            Tag tag = this.Get(id);
            // Add is only reached after Get returned null, so its duplicate check passes on this
            // path.
            if (tag == null)
            {
                this.Add(id);
                tag = this.Get(id);
            }
            return tag.EstimateLocation(location_sample, location_estimator);
        }

        public Tag Get(ulong tag_id)
        {
            foreach (Tag tag in this.tag_list)
            {
                if (tag.tag_id == tag_id)
                {
                    return tag;
                }
            }
            return null;
        }

        /// <summary>
        /// Rejects an id already in the list with ArgumentException, keeping one Tag per id.
        /// </summary>
        public void Add(ulong tag_id)
        {
            if (this.Get(tag_id) != null)
            {
                throw new System.ArgumentException(
                    String.Format("Tag {0:x12} already exists", tag_id), "tag_id");
            }
            Tag tag = new Tag(tag_id);
            this.tag_list.Add(tag);
        }
    }
}
