' Stand-in for slmgr.vbs (Windows Software Licensing Management Tool): the cscript stand-in
' (stubs/bin/cscript.ps1) carries out its /ipk and /ato against the fake PC.
