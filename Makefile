# Builds GThorusLines.exe with Mono's mcs against Debian's gtk-sharp-2.0 and glade-sharp-2.0.
MCS = mcs
PKGS = -pkg:gtk-sharp-2.0 -pkg:glade-sharp-2.0 -r:System.Xml
SOURCES = $(wildcard src/*.cs src/Includes/*.cs)
TESTS = $(wildcard tests/*.cs)

all: GThorusLines.exe

GThorusLines.exe: $(SOURCES) src/gladesharp1.glade
	$(MCS) -target:exe -out:$@ $(PKGS) -resource:src/gladesharp1.glade,gladesharp1.glade $(SOURCES)

GThorusLines.Tests.dll: GThorusLines.exe $(TESTS)
	$(MCS) -target:library -out:$@ $(PKGS) -pkg:nunit -r:GThorusLines.exe $(TESTS)

# The game loads its art by relative path: it runs in art/, and writes highscores.hcl and preferences.xml there.
run: GThorusLines.exe
	cd art && mono ../GThorusLines.exe

check: GThorusLines.Tests.dll
	xvfb-run -a nunit-console -nologo -noresult -domain=None GThorusLines.Tests.dll

clean:
	rm -f GThorusLines.exe GThorusLines.Tests.dll

.PHONY: all run check clean
