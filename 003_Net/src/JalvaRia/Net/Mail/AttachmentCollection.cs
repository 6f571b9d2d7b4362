/*
 * Keeps a message's attachments in a Collection whose four change hooks each call OnChanged after
 * the base change, so Changed handlers see the list already updated. ContainsMimePart tells
 * whether some attachment wraps a given MIME part.
 */
using System;
using System.Collections.ObjectModel;

namespace JalvaRia.Net.Mail
{
    /// <summary>
    /// Attachments of a parsed message; Changed is raised after every addition or removal.
    /// </summary>
    public sealed class AttachmentCollection : Collection<Attachment>
    {
        public event EventHandler Changed;

        public bool ContainsMimePart(MimePart mimePart)
        {
            // This returns on the first match, and an empty collection gives false.
            foreach (Attachment attachment in this)
            {
                if (attachment.ToMimePart() == mimePart)
                {
                    return true;
                }
            }
            return false;
        }

        protected override void InsertItem(int index, Attachment item)
        {
            base.InsertItem(index, item);
            OnChanged();
        }

        protected override void SetItem(int index, Attachment item)
        {
            base.SetItem(index, item);
            OnChanged();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            OnChanged();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            OnChanged();
        }

        private void OnChanged()
        {
            // With no subscribers the event field is null, and invoking it would throw.
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
    }
}
