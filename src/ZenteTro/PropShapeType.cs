/*
 * Where a prop's shape comes from; StartProp marks every imported prop as Predefined.
 */
namespace ZenteTro
{
    public enum PropShapeType { Predefined, Custom }
}
