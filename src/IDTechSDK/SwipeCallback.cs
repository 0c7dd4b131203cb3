// Receives a swiped card.
namespace IDTechSDK
{
    public delegate void SwipeCallback(IDTTransactionData cardData);
}
