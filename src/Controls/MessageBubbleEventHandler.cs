/*
 * Funnels the events of many message bubble controls into one set of public events, so a listener
 * subscribes once here rather than on each bubble. Attach hooks each bubble event to a private
 * forwarder, and the forwarder raises the matching public event with the same argument. Detach
 * removes those same forwarders. The bubble's document download event comes out as
 * DocumentClicked. Image clicks carry a file path instead of the message.
 */
using System;
using TelegramClient.Models;

namespace TelegramClient.Controls;

public sealed class MessageBubbleEventHandler
{
    public event Action<MessageInfo>? DocumentClicked;

    public event Action<string>? ImageClicked;

    public event Action<MessageInfo>? VideoClicked;

    public event Action<MessageInfo>? VoiceClicked;

    public event Action<MessageInfo>? ReplyRequested;

    public event Action<MessageInfo>? EditRequested;

    public event Action<MessageInfo>? ReplyPreviewClicked;

    public event Action<MessageInfo>? DeleteRequested;

    public event Action<MessageInfo>? DocumentFolderClicked;

    public void Attach(MessageBubbleControl control)
    {
        if (control is null) throw new ArgumentNullException(nameof(control));

        // Detaching first makes Attach idempotent. Calling it twice on the same bubble would
        // otherwise add each forwarder twice and raise every public event twice per click.
        // Removing a handler that was never added does nothing.
        Detach(control);

        control.ImageClicked += Control_ImageClicked;
        control.VideoClicked += Control_VideoClicked;
        control.VoiceClicked += Control_VoiceClicked;
        control.ReplyRequested += Control_ReplyRequested;
        control.EditRequested += Control_EditRequested;
        control.ReplyPreviewClicked += Control_ReplyPreviewClicked;
        control.DeleteRequested += Control_DeleteRequested;
        control.DocumentDownloadClicked += Control_DocumentClicked;
        control.DocumentFolderClicked += Control_DocumentFolderClicked;
    }

    public void Detach(MessageBubbleControl control)
    {
        // A null control is ignored here, while Attach throws on one, so cleanup paths can call
        // Detach without checking first.
        if (control is null)
            return;

        control.ImageClicked -= Control_ImageClicked;
        control.VideoClicked -= Control_VideoClicked;
        control.VoiceClicked -= Control_VoiceClicked;
        control.ReplyRequested -= Control_ReplyRequested;
        control.EditRequested -= Control_EditRequested;
        control.ReplyPreviewClicked -= Control_ReplyPreviewClicked;
        control.DeleteRequested -= Control_DeleteRequested;
        control.DocumentDownloadClicked -= Control_DocumentClicked;
        control.DocumentFolderClicked -= Control_DocumentFolderClicked;
    }

    private void Control_DocumentFolderClicked(MessageInfo message)
    {
        // The null-conditional call turns a click with no subscriber into a no-op instead of a
        // NullReferenceException. Every forwarder below uses the same pattern.
        DocumentFolderClicked?.Invoke(message);
    }

    private void Control_DocumentClicked(MessageInfo message)
    {
        DocumentClicked?.Invoke(message);
    }

    private void Control_ImageClicked(string filePath)
    {
        ImageClicked?.Invoke(filePath);
    }

    private void Control_VideoClicked(MessageInfo message)
    {
        VideoClicked?.Invoke(message);
    }

    private void Control_VoiceClicked(MessageInfo message)
    {
        VoiceClicked?.Invoke(message);
    }

    private void Control_ReplyRequested(MessageInfo message)
    {
        ReplyRequested?.Invoke(message);
    }

    private void Control_EditRequested(MessageInfo message)
    {
        EditRequested?.Invoke(message);
    }

    private void Control_ReplyPreviewClicked(MessageInfo message)
    {
        ReplyPreviewClicked?.Invoke(message);
    }

    private void Control_DeleteRequested(MessageInfo message)
    {
        DeleteRequested?.Invoke(message);
    }
}
