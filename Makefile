# make test: build everything, then run the tests. make run: serve the portal on http://127.0.0.1:8080/
SITE := 002_VAPPortal/src

.PHONY: build test run

build:
	dotnet build $(SITE)/VAP_Portal.csproj
	gcc -shared -fPIC -O2 -Wall -o $(SITE)/bin/libadvapi32.so stubs/native/advapi32.c
	dotnet build 001_InstallerCustomActions/src/InstallerCustomActions.csproj

test: build
	dotnet test tests/PortalTests.csproj

run: build
	mkdir -p $(SITE)/App_Data
	test -f $(SITE)/App_Data/sessions.txt || sed "s/@HOST@/$$(hostname)/" stubs/Cassia/sessions.txt > $(SITE)/App_Data/sessions.txt
	test -f $(SITE)/App_Data/directory.txt || cp stubs/DirectoryServices/directory.txt $(SITE)/App_Data/directory.txt
	./serve.sh 8080
