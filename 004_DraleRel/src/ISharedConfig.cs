namespace DraleRel
{
}
