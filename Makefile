# Builds the program and the stand-ins from stubs/; "make test" also runs the tests.
all:
	dotnet build src
	mkdir -p stubs/bin
	gcc -shared -fPIC -o stubs/bin/libsetupapi.so stubs/setupapi.c
	dotnet build stubs/System.ServiceProcess -o stubs/bin
	cp /usr/bin/mono-sgen src/bin/Debug/net48/BTFix

test: all
	dotnet test tests

.PHONY: all test
