// Stand-in for the maker's WPF library (Ixtelin.WPF.Library.MVVM.Messaging): a message carrying one value.
namespace Ixtelin.WPF.Library.MVVM.Messaging
{
    public class NotificationMessage<T>
    {
        public NotificationMessage(T content)
        {
            Content = content;
        }

        public T Content { get; private set; }
    }
}
