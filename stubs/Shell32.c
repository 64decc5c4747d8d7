/* Stands in for Windows' Shell32.dll. SHChangeNotify tells Explorer that file associations
   changed; there is no Explorer here to tell, so it does nothing. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, void *item1, void *item2)
{
}
